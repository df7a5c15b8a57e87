// Обновление прошивки по RS-485: заполняет каждый элемент [data-firmware-updater] на странице.
document.addEventListener('DOMContentLoaded', function () {
  document.querySelectorAll('[data-firmware-updater]').forEach(function (card) {
    card.innerHTML = '<h3>Обновление прошивки по RS-485</h3><p class="state"></p>' +
      '<progress max="100" value="0"></progress> <span class="percent"></span>' +
      '<div class="toolbar"><input type="file" accept=".bin,application/octet-stream">' +
      '<button class="primary start">Обновить</button><button class="cancel" hidden>Отменить</button></div>';
    var state = card.querySelector('.state'), bar = card.querySelector('progress'), percent = card.querySelector('.percent');
    var file = card.querySelector('input'), start = card.querySelector('.start'), cancel = card.querySelector('.cancel');
    var timer = null;

    function render(job) {
      bar.value = job.progress || 0;
      percent.textContent = (job.progress || 0) + '%';
      var running = job.phase === 'uploading' || job.phase === 'verifying' || job.phase === 'restarting' || job.phase === 'waiting';
      if (job.phase === 'idle') state.textContent = job.supported ? 'Модуль поддерживает обновление по RS-485. Выберите файл прошивки.' : job.message;
      else state.textContent = (job.phase === 'complete' ? 'Готово. ' : job.phase === 'error' ? 'Ошибка. ' : '') + (job.message || '');
      state.className = 'state' + (job.phase === 'error' || job.phase === 'probe_error' ? ' message error' : '');
      start.disabled = running || !job.supported;
      cancel.hidden = job.phase !== 'uploading';
      if (running && !timer) timer = setInterval(poll, 1000);
      if (!running && timer) { clearInterval(timer); timer = null; }
    }

    async function poll() {
      try { render(await mbgw.api('GET', '/api/desktop/firmware')); }
      catch (error) { render({ phase: 'error', message: error.message, progress: 0, supported: false }); }
    }

    start.onclick = async function () {
      if (!file.files.length) { state.textContent = 'Выберите файл прошивки.'; return; }
      try {
        await mbgw.api('POST', '/api/desktop/firmware', await file.files[0].arrayBuffer());
        poll();
      } catch (error) { state.textContent = error.message; state.className = 'state message error'; }
    };
    cancel.onclick = function () { mbgw.api('POST', '/api/desktop/firmware/cancel', {}).catch(function () {}); };
    poll();
  });
});
