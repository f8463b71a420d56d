(function () {
  var modes = ["system", "light", "dark"];
  function apply(mode) {
    if (mode === "system") document.documentElement.removeAttribute("data-theme");
    else document.documentElement.setAttribute("data-theme", mode);
    var button = document.querySelector(".theme-toggle");
    if (button) button.setAttribute("data-theme", mode);
  }
  var saved = localStorage.getItem("theme");
  var mode = modes.indexOf(saved) >= 0 ? saved : "system";
  apply(mode);
  document.addEventListener("DOMContentLoaded", function () {
    apply(mode);
    var button = document.querySelector(".theme-toggle");
    if (!button) return;
    button.addEventListener("click", function () {
      mode = modes[(modes.indexOf(mode) + 1) % modes.length];
      localStorage.setItem("theme", mode);
      apply(mode);
    });
  });
})();
