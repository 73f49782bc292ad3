// The page of UTAMOTION Studio. The window gives it utamotionFonts, utamotionEdition and
// utamotionSerial before this runs, and answers each command with one message.
const $ = id => document.getElementById(id);
const view = window.chrome.webview, canvas = $('canvas'), context = canvas.getContext('2d', { willReadFrequently: true });
let answer = null, frame = null, cancelled = false;

view.addEventListener('message', e => { const resolve = answer; answer = null; resolve?.(e.data); });
view.addEventListener('sharedbufferreceived', e => frame = new Uint8ClampedArray(e.getBuffer()));
// The next command goes only once the one before it has its reply.
const send = message => new Promise(resolve => { answer = resolve; view.postMessage(message); });
// After 中止 the export sends "cancel" in place of its next command and stops.
const ask = async message => {
  if (cancelled) { await send({ command: 'cancel' }); throw new Error('書き出しを中止しました。'); }
  const reply = await send(message);
  if (reply.error) throw new Error(reply.error);
  return reply;
};
const status = text => $('status').textContent = text;
const showEdition = (edition, serial) => $('edition').textContent = edition === 'full' ? `製品版 #${serial}` : '体験版';

const settings = () => {
  const [width, height] = $('size').value.split('x').map(Number);
  return { name: $('name').value, fps: Number($('fps').value), width, height, total: Number($('total').value), encoder: $('encoder').value, alpha: $('alpha').checked };
};
// Frame i shows the lyric line of time i / fps; the lines share the length evenly.
const draw = (i, s) => {
  canvas.width = s.width; canvas.height = s.height;
  const lines = $('lyrics').value.split('\n').filter(line => line.trim());
  const line = lines[Math.min(lines.length - 1, Math.floor(i / s.fps / s.total * lines.length))] ?? '';
  if (!s.alpha) { context.fillStyle = '#000'; context.fillRect(0, 0, s.width, s.height); }
  context.fillStyle = '#fff'; context.textAlign = 'center'; context.textBaseline = 'middle';
  context.font = `${Math.round(Math.min(s.width, s.height) / 10)}px "${$('font').value}"`;
  context.fillText(line, s.width / 2, s.height / 2);
};
const base64 = bytes => {
  let text = '';
  for (let i = 0; i < bytes.length; i += 0x8000) text += String.fromCharCode(...bytes.subarray(i, i + 0x8000));
  return btoa(text);
};

$('activate').onclick = async () => {
  const reply = await send({ command: 'activate', key: $('key').value });
  if (reply.error) return status(reply.error);
  showEdition('full', reply.serial); status('ライセンスを認証しました。');
};

$('export').onclick = async () => {
  const s = settings(), frames = Math.round(s.total * s.fps);
  cancelled = false; $('export').disabled = true; $('cancel').disabled = false; $('progress').value = 0;
  view.postMessage({ recording: true });
  try {
    if ((await ask({ command: 'begin', ...s })).cancelled) return status('書き出しをキャンセルしました。');
    for (let i = 0; i < frames; i++) {
      draw(i, s); frame.set(context.getImageData(0, 0, s.width, s.height).data);
      await ask({ command: 'frame' });
      $('progress').value = (i + 1) / frames; status(`書き出し中… ${i + 1} / ${frames}`);
    }
    const music = $('music').files[0];
    const bytes = music ? new Uint8Array(await music.arrayBuffer()) : new Uint8Array();
    for (let at = 0; at < bytes.length; at += 1 << 20) await ask({ command: 'audio', data: base64(bytes.subarray(at, at + (1 << 20))) });
    status('保存しました：' + (await ask({ command: 'finish' })).path);
  } catch (e) { status(e.message); }
  finally { view.postMessage({ recording: false }); $('export').disabled = false; $('cancel').disabled = true; }
};
$('cancel').onclick = () => cancelled = true;

// The window's save dialog takes the download of this link.
$('still').onclick = () => { $('still').download = $('name').value + '.png'; $('still').href = canvas.toDataURL('image/png'); };

for (const font of window.utamotionFonts) $('font').add(new Option(font));
showEdition(window.utamotionEdition, window.utamotionSerial);
document.oninput = () => $('export').disabled || draw(0, settings());
draw(0, settings());
