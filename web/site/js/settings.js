// Настройки MBGW15: 17 разделов из снимка, каждый раздел правится как JSON.
document.addEventListener('DOMContentLoaded', function () {
  var titles = { '/api/network': 'Сеть', '/api/security': 'Безопасность' };
  var revision = null, original = {};

  function title(path) {
    if (titles[path]) return titles[path];
    var match = /^\/api\/(mbtcp|serial)\/(\d)(\/poll-table)?$/.exec(path);
    var port = 'COM' + (Number(match[2]) + 1);
    return match[3] ? 'Таблица опроса ' + port : match[1] === 'mbtcp' ? 'Modbus TCP ' + port : 'Порт ' + port;
  }

  async function load() {
    try {
      var snapshot = (await mbgw.api('GET', '/api/desktop/config-snapshot')).snapshot;
      revision = snapshot.revision;
      original = {};
      var container = document.getElementById('sections');
      container.textContent = '';
      Object.keys(snapshot.sections).forEach(function (path) {
        original[path] = JSON.stringify(snapshot.sections[path], null, 2);
        var card = document.createElement('div');
        card.className = 'card';
        var heading = document.createElement('h3');
        heading.textContent = title(path) + ' (' + path + ')';
        var text = document.createElement('textarea');
        text.dataset.path = path;
        text.value = original[path];
        text.rows = Math.min(original[path].split('\n').length, 16);
        card.append(heading, text);
        container.append(card);
      });
      mbgw.show('Настройки загружены.');
    } catch (error) { mbgw.show(error.message, true); }
  }

  async function post(requests) {
    if (!requests.length) { mbgw.show('Изменений нет.'); return; }
    try {
      var result = await mbgw.api('POST', '/api/desktop/config', { revision: revision, requests: requests });
      await load();
      mbgw.show('Настройки сохранены (разделов: ' + requests.length + ', версия ' + result.revision + ').');
    } catch (error) { mbgw.show(error.message, true); }
  }

  document.getElementById('save').onclick = function () {
    var requests = [];
    try {
      document.querySelectorAll('#sections textarea').forEach(function (text) {
        if (text.value === original[text.dataset.path]) return;
        try { requests.push({ path: text.dataset.path, data: JSON.parse(text.value) }); }
        catch (error) { throw new Error('Раздел ' + text.dataset.path + ': некорректный JSON.'); }
      });
    } catch (error) { mbgw.show(error.message, true); return; }
    post(requests);
  };

  document.getElementById('reset').onclick = load;

  document.getElementById('export').onclick = async function () {
    try {
      var configuration = (await mbgw.api('GET', '/api/desktop/config-export')).configuration;
      var link = document.createElement('a');
      link.href = URL.createObjectURL(new Blob([JSON.stringify(configuration, null, 2)], { type: 'application/json' }));
      link.download = 'mbgw15-settings.json';
      link.click();
      mbgw.show('Настройки выгружены в файл.');
    } catch (error) { mbgw.show(error.message, true); }
  };

  var file = document.getElementById('file');
  document.getElementById('import').onclick = function () { file.value = ''; file.click(); };
  file.onchange = async function () {
    try {
      var data = JSON.parse(await file.files[0].text());
      var configuration = data.configuration || data, requests = [];
      if (configuration.network) requests.push({ path: '/api/network', data: configuration.network });
      if (configuration.security) requests.push({ path: '/api/security', data: configuration.security });
      (configuration.serial || []).forEach(function (item, i) { requests.push({ path: '/api/serial/' + i, data: item }); });
      (configuration.mbtcp || []).forEach(function (item, i) { requests.push({ path: '/api/mbtcp/' + i, data: item }); });
      (configuration.poll_table || []).forEach(function (entries, i) { requests.push({ path: '/api/serial/' + i + '/poll-table', data: { entries: entries } }); });
      await post(requests);
    } catch (error) { mbgw.show('Импорт не выполнен: ' + error.message, true); }
  };

  document.getElementById('reboot').onclick = async function () {
    if (!confirm('Перезагрузить модуль? Несохранённые изменения будут потеряны.')) return;
    try {
      await mbgw.api('POST', '/api/system/reboot', {});
      mbgw.show('Модуль перезагружается. Через несколько секунд нажмите «Отменить изменения», чтобы загрузить настройки.');
    } catch (error) { mbgw.show(error.message, true); }
  };

  window.mbgwReload = load;
  load();
});
