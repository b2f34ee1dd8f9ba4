// Stands in for the Phototon web app (https://phototon.example/?bridge=1), which can't be had here.
// It plays the web app's part over the bridge's protocol: connects to ws://127.0.0.1:7373/, sends
// its sample rate as text, then streams in real time interleaved float32 frames of 16 channels, a
// sine tone per stem (channel pair) at the amplitude given for it.
// Usage: node --experimental-websocket stubs/web-app.mjs RATE SECONDS A1 A2 A3 A4 A5 A6 A7 A8
const [rate, seconds, ...amplitudes] = process.argv.slice(2).map(Number);
const total = Math.round(rate * seconds);
const socket = new WebSocket('ws://127.0.0.1:7373/');
let sent = 0;
socket.onopen = () => {
  socket.send(String(rate));
  const start = Date.now();
  const timer = setInterval(() => {
    // Keeps 0.1 s ahead of the wall clock.
    const due = Math.min(total, Math.round(((Date.now() - start) / 1000 + 0.1) * rate));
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
