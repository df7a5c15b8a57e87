// Связь страниц с программой (отдаётся как /local-service.js): заголовки сессии, подключения
// и версии настроек для каждого запроса /api/, повторное чтение /api/desktop после смены
// подключения и показ сообщений об ошибках.
(function () {
  var state = { connection: null, config: null };

  function token() { return sessionStorage.getItem('mbgw-token') || ''; }

  async function desktop() {
    var response = await fetch('/api/desktop', { headers: { 'X-MBGW-Session': token() } });
    var data = await response.json().catch(function () { return {}; });
    if (!response.ok) throw new Error(data.message || 'Откройте настройки кнопкой в приложении.');
    state.connection = data.revision;
    state.config = String(data.config_revision);
    return data;
  }

  async function api(method, path, body) {
    if (state.connection === null) await desktop();
    var headers = { 'X-MBGW-Session': token(), 'X-MBGW-Connection': String(state.connection) };
    if (method === 'POST' && path.indexOf('/api/auth/') !== 0) headers['X-MBGW-Config'] = state.config;
    var options = { method: method, headers: headers };
    if (body instanceof ArrayBuffer) options.body = body;
    else if (body !== undefined) { options.body = JSON.stringify(body); headers['Content-Type'] = 'application/json'; }
    var response = await fetch(path, options);
    var config = response.headers.get('X-MBGW-Config');
    if (config) state.config = config;
    var text = await response.text();
    var data;
    try { data = JSON.parse(text); } catch (error) { data = text; }
    if (response.status === 409 && data && /Подключение изменилось/.test(data.message)) {
      // Подключение сменилось: читаем его заново и перезагружаем данные страницы.
      await desktop();
      if (window.mbgwReload) setTimeout(window.mbgwReload, 0);
    }
    if (!response.ok || (data && data.status === 'error'))
      throw new Error((data && data.message) || ('Ошибка ' + response.status));
    return data;
  }

  function show(text, error) {
    var element = document.getElementById('message');
    if (!element) return;
    element.textContent = text || '';
    element.className = error ? 'message error' : 'message';
  }

  window.mbgw = { api: api, desktop: desktop, show: show };
})();
