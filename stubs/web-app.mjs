// Stand-in for the Phototon web app, which can't be had here: it sends the bridge its sample rate,
// then streams in real time float32 frames of 16 channels, a sine tone per stem (channel pair).
// Usage: node --experimental-websocket stubs/web-app.mjs RATE SECONDS A1 … A8 (an amplitude a stem)
const [rate, seconds, ...amplitudes] = process.argv.slice(2).map(Number);
const total = Math.round(rate * seconds), socket = new WebSocket('ws://127.0.0.1:7373/');
let sent = 0;
socket.onopen = () => {
  socket.send(String(rate));
  const start = Date.now(), timer = setInterval(() => {
    const due = Math.min(total, Math.round(((Date.now() - start) / 1000 + 0.1) * rate)); // 0.1 s ahead
    const frames = new Float32Array(Math.max(0, due - sent) * 16);
    for (let i = 0; i < frames.length; i++) {
      const stem = (i % 16) >> 1;
      frames[i] = amplitudes[stem] * Math.sin(2 * Math.PI * 110 * (stem + 1) * (sent + Math.floor(i / 16)) / rate);
    }
    if (frames.length) socket.send(frames.buffer);
    sent = due;
    if (sent >= total) { clearInterval(timer); socket.close(); }
  }, 20);
};
socket.onerror = () => { console.error('no bridge on port 7373'); process.exitCode = 1; };
