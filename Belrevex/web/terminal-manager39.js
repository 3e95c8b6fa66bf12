// Waiter-terminal helpers for the main page: lists the paired handhelds the engine reports.
var terminalManager39 = {
  list: function () { return api("GET", "/api/waiter/manage").then(function (res) { return res.devices || []; }); }
};
