/*
 * Desktop colour grading: turns saturation, brightness and warmth into the 25-number matrix
 * (5×5, row-major, rows multiply the red, green, blue, alpha inputs and row 4 adds offsets) that
 * the host applies to the desktop.
 */
var Colors = (function () {
  var luminance = [0.2126, 0.7152, 0.0722];

  function matrix(grade) {
    var s = grade.saturation, warmth = [1 + grade.warmth, 1, 1 - grade.warmth], m = [];
    for (var row = 0; row < 5; row += 1) {
      for (var column = 0; column < 5; column += 1) {
        if (row < 3 && column < 3) m.push(((1 - s) * luminance[row] + (row === column ? s : 0)) * warmth[column]);
        else if (row === 4 && column < 3) m.push(grade.brightness);
        else m.push(row === column && row >= 3 ? 1 : 0);
      }
    }
    return m.map(function (value) { return Math.round(value * 10000) / 10000; });
  }

  return { matrix: matrix };
})();
