// Обзор: состояние модуля из GET /api/status.
document.addEventListener('DOMContentLoaded', function () {
  var names = [['model', 'Модель'], ['device_name', 'Имя'], ['version', 'Версия ПО'], ['uptime', 'Время работы, с'],
    ['serial_number', 'Серийный номер'], ['hw_revision', 'Ревизия платы'], ['serial_ports', 'Портов RS-485'],
    ['cpu_load', 'Загрузка ЦП'], ['mcu_temp', 'Температура'], ['free_heap', 'Свободная память'], ['reset_reason_str', 'Причина сброса']];
  async function load() {
    var table = document.getElementById('status');
    try {
      var status = await mbgw.api('GET', '/api/status');
      status.version = [status.sw_major, status.sw_minor, status.sw_year, status.sw_month].join('.');
      table.textContent = '';
      names.forEach(function (pair) {
        var row = table.insertRow();
        row.insertCell().textContent = pair[1];
        row.insertCell().textContent = status[pair[0]] === undefined ? '—' : status[pair[0]];
      });
      mbgw.show('');
    } catch (error) { mbgw.show(error.message, true); }
  }
  window.mbgwReload = load;
  document.getElementById('refresh').onclick = load;
  load();
});
