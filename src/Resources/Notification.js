// Each button posts its event to the host as JSON: {"id", "version", "event"}. The host then
// calls the add-on's handleAction with that event.
var notification = { id: "{{id}}", version: {{version}} };

function postEvent(name) {
  var message = JSON.stringify({ id: notification.id, version: notification.version, event: name });
  if (window.chrome && window.chrome.webview) {
    window.chrome.webview.postMessage(message);
  } else if (window.parent !== window) {
    window.parent.postMessage(message, "*");
  }
}

document.getElementById("button_dismiss").addEventListener("click", function () { postEvent("dismiss"); });
document.getElementById("button_windows_security").addEventListener("click", function () { postEvent("windows_security"); });
