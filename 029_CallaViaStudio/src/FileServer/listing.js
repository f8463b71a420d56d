(function () {
  var input = document.querySelector(".filter input");
  var clear = document.querySelector(".filter button");
  if (!input) return;
  var rows = Array.prototype.slice.call(document.querySelectorAll(".entry-list li:not(.header):not(.parent)"));
  function filter() {
    var text = input.value.trim().toLowerCase();
    rows.forEach(function (row) {
      var name = row.querySelector(".field.name");
      row.hidden = text !== "" && !!name && name.textContent.toLowerCase().indexOf(text) < 0;
    });
  }
  input.addEventListener("input", filter);
  if (clear) clear.addEventListener("click", function () { input.value = ""; filter(); input.focus(); });
})();
