/*
 * Reads and writes a profile as "KAIRO1-" text (base64 of the profile's UTF-8 JSON), and makes the
 * content of the png, kairo and json exports.
 */
var Exchange = (function () {
  var prefix = 'KAIRO1-';

  function write(profile) {
    return prefix + Renderer.base64(new TextEncoder().encode(JSON.stringify(profile)));
  }

  function read(text) {
    text = text.trim();
    if (text.indexOf(prefix) !== 0) throw new Error('That is not a Kairo code.');
    var bytes = Uint8Array.from(atob(text.slice(prefix.length)), function (ch) { return ch.charCodeAt(0); });
    var profile = JSON.parse(new TextDecoder('utf-8', { fatal: true }).decode(bytes));
    if (!profile || typeof profile !== 'object') throw new Error('That Kairo code holds no crosshair.');
    return Renderer.normalize(profile);
  }

  /* A pasted "KAIRO1-" or "0;" code as a new profile. */
  function paste(text) {
    return text.trim().indexOf(prefix) === 0 ? read(text) : Valorant.read(text, 'Pasted code');
  }

  function exported(profile, ext, canvas) {
    var content = ext === 'png' ? canvas.toDataURL('image/png').split(',')[1]
      : ext === 'kairo' ? write(profile) : JSON.stringify(profile, null, 2);
    return { type: 'export', name: profile.name, content: content, ext: ext };
  }

  return { write: write, read: read, paste: paste, exported: exported };
})();
