// Общий сценарий страниц: показывает, к какому модулю подключена программа.
document.addEventListener('DOMContentLoaded', async function () {
  var header = document.querySelector('header strong');
  try { if (header) header.textContent = (await mbgw.desktop()).model; } catch (error) { mbgw.show(error.message, true); }
});
