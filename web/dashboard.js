/* The stats dashboard: asks the host for stats while it is shown, and shows what comes back. */
var Dashboard = (function () {
  var watching = false;

  function watch(on) {
    if (on === watching) return;
    watching = on;
    post({ type: 'stats', watch: on });
  }

  function show(stats) {
    var time = stats.time, clock = [Math.floor(time / 3600), Math.floor(time / 60) % 60, time % 60]
      .map(function (part) { return (part < 10 ? '0' : '') + part; }).join(':');
    text('stat-cpu', stats.cpu < 0 ? '—' : stats.cpu + '%');
    text('stat-ram', stats.ram < 0 ? '—' : stats.ram + '%');
    text('stat-memory', stats.used + ' of ' + stats.total + ' GB');
    text('stat-time', clock);
  }

  return { watch: watch, show: show };
})();
