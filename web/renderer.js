/*
 * Draws a crosshair profile into an n×n square of RGBA pixels, with the centre pixel at n / 2,
 * for the preview canvas, the overlay bitmap and the PNG export.
 */
var Renderer = (function () {
  var defaults = {
    name: 'Crosshair', color: '#00FF00', lines: true, thickness: 2, length: 6, gap: 3,
    outline: true, outlineThickness: 1, outlineOpacity: 0.5, dot: false, dotSize: 2,
    opacity: 1, x: 0, y: 0, device: ''
  };
  var limits = {
    thickness: [1, 10], length: [0, 20], gap: [0, 20], outlineThickness: [1, 2], outlineOpacity: [0, 1],
    dotSize: [1, 6], opacity: [0, 1], x: [-500, 500], y: [-500, 500]
  };

  /* Fills missing or wrong properties from the defaults and keeps numbers in their ranges. */
  function normalize(input) {
    var profile = {};
    Object.keys(defaults).forEach(function (key) {
      var value = input && input[key];
      profile[key] = typeof value === typeof defaults[key] ? value : defaults[key];
      if (limits[key]) profile[key] = Math.min(limits[key][1], Math.max(limits[key][0], profile[key]));
    });
    ['thickness', 'length', 'gap', 'outlineThickness', 'dotSize', 'x', 'y'].forEach(function (key) { profile[key] = Math.round(profile[key]); });
    if (!/^#[0-9a-fA-F]{6}$/.test(profile.color)) profile.color = defaults.color;
    profile.name = profile.name.slice(0, 60) || defaults.name;
    return profile;
  }

  /* The rectangles [x, y, width, height] of the lines and the dot around centre c. */
  function shapes(p, c) {
    var list = [], a = c - Math.floor((p.thickness - 1) / 2), t = p.thickness, l = p.length;
    if (p.lines && l > 0) {
      list.push([c + p.gap + 1, a, l, t], [c - p.gap - l, a, l, t], [a, c + p.gap + 1, t, l], [a, c - p.gap - l, t, l]);
    }
    if (p.dot) { var b = c - Math.floor((p.dotSize - 1) / 2); list.push([b, b, p.dotSize, p.dotSize]); }
    return list;
  }

  function within(r, x, y, grow) {
    return x >= r[0] - grow && x < r[0] + r[2] + grow && y >= r[1] - grow && y < r[1] + r[3] + grow;
  }

  function pixels(p) {
    var o = p.outline ? p.outlineThickness : 0;
    var reach = Math.max(p.lines ? p.gap + p.length : 0, p.dot ? p.dotSize : 0) + p.thickness + o;
    var n = Math.min(256, 2 * reach + 1), c = Math.floor(n / 2), list = shapes(p, c), data = new Uint8ClampedArray(n * n * 4);
    var rgb = [1, 3, 5].map(function (i) { return parseInt(p.color.substr(i, 2), 16); });
    for (var y = 0; y < n; y += 1) {
      for (var x = 0; x < n; x += 1) {
        var i = (y * n + x) * 4;
        if (list.some(function (r) { return within(r, x, y, 0); })) {
          data[i] = rgb[0]; data[i + 1] = rgb[1]; data[i + 2] = rgb[2]; data[i + 3] = Math.round(255 * p.opacity);
        } else if (o && list.some(function (r) { return within(r, x, y, o); })) {
          data[i + 3] = Math.round(255 * p.outlineOpacity);
        }
      }
    }
    return { n: n, data: data };
  }

  function draw(canvas, p) {
    var image = pixels(p);
    canvas.width = canvas.height = image.n;
    canvas.getContext('2d').putImageData(new ImageData(image.data, image.n, image.n), 0, 0);
    return image;
  }

  function base64(bytes) {
    var text = '';
    for (var i = 0; i < bytes.length; i += 32768) text += String.fromCharCode.apply(null, bytes.subarray(i, i + 32768));
    return btoa(text);
  }

  return { defaults: defaults, normalize: normalize, pixels: pixels, draw: draw, base64: base64 };
})();
