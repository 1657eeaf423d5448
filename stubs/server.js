// Stand-in for the company portal and its Socket.IO notification server, on localhost at the port
// given as its argument (3000 by default). GET / is the portal page, with the chat-token meta tag
// while a user is signed in; /signin?user=NAME signs NAME in with a new token; /signout signs out;
// /notify?token=T&subject=S&body=B sends "notification" to T's connections and answers their count.
const crypto = require('crypto');
const http = require('http');
const url = require('url');

let token = '';
const server = http.createServer((req, res) => {
  const { pathname, query } = url.parse(req.url, true);
  console.log('GET ' + pathname);
  if (pathname === '/signin') {
    token = query.user + '-' + crypto.randomBytes(8).toString('hex');
    return res.end(token);
  }
  if (pathname === '/signout') {
    token = '';
    return res.end('signed out');
  }
  if (pathname === '/notify') {
    const room = io.sockets.adapter.rooms[query.token];
    io.to(query.token).emit('notification', { subject: query.subject, body: query.body });
    return res.end(String(room ? room.length : 0));
  }
  const meta = token ? `<meta name="chat-token" content="${token}">` : '';
  res.setHeader('Content-Type', 'text/html');
  res.end(`<html><head><title>Portal</title>${meta}</head><body><h1>Portal</h1><p>${token ? 'Signed in: ' + token : 'Signed out'}</p></body></html>`);
});

const io = require('socket.io')(server);
io.on('connection', (socket) => {
  const { token, client } = socket.handshake.query;
  console.log(`connect token=${token} client=${client}`);
  socket.join(token);
  socket.on('notification', (msg) => console.log(`notification token=${token} close=${msg.close}`));
  socket.on('disconnect', () => console.log(`disconnect token=${token}`));
});

server.listen(process.argv[2] || 3000, 'localhost');
