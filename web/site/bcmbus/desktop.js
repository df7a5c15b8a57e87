// Настройки BCMBUS: разделы read_config правятся как JSON (адреса — массивы из четырёх чисел)
// и сохраняются целиком через write_config.
document.addEventListener('DOMContentLoaded', function () {
  var names = { network: 'Сеть', io: 'Входы и выходы', security: 'Безопасность', rtu: 'RS-485 (RTU)', modbus: 'Modbus TCP' };

  async function load() {
    try {
      var config = await mbgw.api('GET', '/api/bcmbus/read_config');
      var container = document.getElementById('sections');
      container.textContent = '';
      Object.keys(names).forEach(function (name) {
        var card = document.createElement('div');
        card.className = 'card';
        var heading = document.createElement('h3');
        heading.textContent = names[name];
        var text = document.createElement('textarea');
        text.dataset.section = name;
        text.value = JSON.stringify(config[name], null, 2);
        text.rows = Math.min(text.value.split('\n').length, 16);
        card.append(heading, text);
        container.append(card);
      });
      mbgw.show('Настройки загружены.');
    } catch (error) { mbgw.show(error.message, true); }
  }

  document.getElementById('save').onclick = async function () {
    var config = {};
    try {
      document.querySelectorAll('#sections textarea').forEach(function (text) {
        try { config[text.dataset.section] = JSON.parse(text.value); }
        catch (error) { throw new Error('Раздел «' + names[text.dataset.section] + '»: некорректный JSON.'); }
      });
      await mbgw.api('POST', '/api/bcmbus/write_config', config);
      await load();
      mbgw.show('Настройки сохранены.');
    } catch (error) { mbgw.show(error.message, true); }
  };

  document.getElementById('reset').onclick = load;

  document.querySelectorAll('[data-command]').forEach(function (button) {
    button.onclick = async function () {
      if (!confirm(button.textContent + '?')) return;
      try {
        await mbgw.api('POST', '/api/bcmbus/' + button.dataset.command, {});
        await load();
        mbgw.show('Команда «' + button.textContent + '» выполнена.');
      } catch (error) { mbgw.show(error.message, true); }
    };
  });

  document.getElementById('show').onclick = async function () {
    var view = document.getElementById('view').value;
    var path = view.slice(-1) === '/' ? view + document.getElementById('argument').value.trim() : view;
    var raw = document.getElementById('raw');
    try {
      var data = await mbgw.api('GET', '/api/bcmbus/' + path);
      raw.textContent = typeof data === 'string' ? data : JSON.stringify(data, null, 2);
    } catch (error) { raw.textContent = error.message; }
  };

  window.mbgwReload = load;
  load();
});
