/*
 * Reads and writes the game's "0;…" crosshair codes for the properties the editor has (primary
 * crosshair: colour, outlines, centre dot, inner lines), and finds a VCRDB id in an id or a link.
 */
var Valorant = (function () {
  var colors = ['#FFFFFF', '#00FF00', '#7FFF00', '#DFFF00', '#FFFF00', '#00FFFF', '#FF00FF', '#FF0000'];

  function read(code, name) {
    code = code.trim();
    if (!/^0;[a-zA-Z0-9;.]{1,1534}$/.test(code)) throw new Error('That is not a crosshair code.');
    var parts = code.split(';'), values = {}, section = '';
    for (var i = 1; i < parts.length; i += 1) {
      if (/^[PAS]$/.test(parts[i])) section = parts[i];
      else { if (section === 'P') values[parts[i]] = parts[i + 1]; i += 1; }
    }
    function number(key, fallback) { var value = parseFloat(values[key]); return isNaN(value) ? fallback : value; }
    var custom = values.c === '8' && /^[0-9a-fA-F]{6}/.test(values.u || '');
    return Renderer.normalize({
      name: name || 'Imported code',
      color: custom ? '#' + values.u.slice(0, 6).toUpperCase() : colors[Math.min(7, Math.max(0, number('c', 0) | 0))],
      outline: values.h !== '0', outlineThickness: number('t', 1), outlineOpacity: number('o', 0.5),
      dot: values.d === '1', dotSize: number('z', 2),
      lines: values['0b'] !== '0', thickness: number('0t', 2), length: number('0l', 6), gap: number('0o', 3),
      opacity: number('0a', 0.8)
    });
  }

  function write(p) {
    var round = function (value) { return String(Math.round(value * 1000) / 1000); };
    var index = colors.indexOf(p.color.toUpperCase()), parts = ['0', 'P'];
    if (index >= 0) parts.push('c', index); else parts.push('c', 8, 'u', p.color.slice(1).toUpperCase() + 'FF');
    parts.push('h', p.outline ? 1 : 0, 't', p.outlineThickness, 'o', round(p.outlineOpacity),
      'd', p.dot ? 1 : 0, 'z', p.dotSize, 'a', round(p.opacity),
      '0b', p.lines ? 1 : 0, '0t', p.thickness, '0l', p.length, '0o', p.gap, '0a', round(p.opacity), '0f', 0, '1b', 0);
    return parts.join(';');
  }

  /* "123" or a link such as https://www.vcrdb.net/crosshair/123 gives "123"; anything else null. */
  function vcrId(text) {
    var match = /^\s*(\d{1,10})\s*$/.exec(text) || /\/crosshair\/(\d{1,10})(?!\d)/.exec(text);
    return match ? match[1] : null;
  }

  return { read: read, write: write, vcrId: vcrId };
})();
