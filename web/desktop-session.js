// Сессия страницы: токен из адреса (#mbgw=...) переносится в sessionStorage вкладки
// и убирается из адресной строки; все страницы вкладки читают его оттуда.
(function () {
  var match = /(?:^#|&)mbgw=([0-9a-f]{64})/.exec(location.hash);
  if (match) {
    sessionStorage.setItem('mbgw-token', match[1]);
    history.replaceState(null, '', location.pathname + location.search);
  }
})();
