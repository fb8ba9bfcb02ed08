// Stands in for a Douyin viewer live room (live.douyin.com/<room>) for the minor-account browser
// tests: an HTTP server on 127.0.0.1 (free port) whose page shows 登录 / 需先登录，才能开始聊天
// until the phone "scans" the login code (ConfirmScan), then hands out a session cookie and shows
// the chat input (.webcast-chatroom___input-container textarea). Comments posted with that cookie
// are recorded; after Mute() the room refuses them like a muted account.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DouyinInteraction.Stubs;

public sealed class LiveRoomStandIn : IDisposable
{
    private const string LoggedOutBody = """
        <header><button>登录</button></header>
        <div class="webcast-chatroom___input-container"><span>需先登录，才能开始聊天</span></div>
        <script>setInterval(async () => { if ((await fetch('/login/poll')).status === 200) location.reload(); }, 300);</script>
        """;

    private const string LoggedInBody = """
        <div class="webcast-chatroom___list" id="list"></div>
        <div class="webcast-chatroom___input-container"><textarea placeholder="说点什么..."></textarea><button>发送</button></div>
        <script>
          const box = document.querySelector('textarea');
          box.addEventListener('keydown', async e => {
            if (e.key !== 'Enter') return;
            e.preventDefault();
            const reply = await fetch('/comment', { method: 'POST', body: box.value });
            if (!reply.ok) return;
            const item = document.createElement('div'); item.textContent = box.value; list.append(item); box.value = '';
          });
        </script>
        """;

    private readonly HttpListener _listener = new();
    private readonly string _session = Guid.NewGuid().ToString("N");
    private volatile bool _scanned;
    private volatile bool _muted;

    public LiveRoomStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        RoomUrl = $"http://127.0.0.1:{port}/123456789";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string RoomUrl { get; }

    public ConcurrentQueue<string> Comments { get; } = new();

    /// <summary>The user confirmed the login on the phone; the next poll gets the session cookie.</summary>
    public void ConfirmScan() => _scanned = true;

    public void Mute() => _muted = true;

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var request = context.Request;
            var response = context.Response;
            var signedIn = request.Cookies["session"]?.Value == _session;
            var body = "";
            if (request.Url!.AbsolutePath == "/login/poll")
            {
                response.StatusCode = _scanned ? 200 : 204;
                if (_scanned) response.AddHeader("Set-Cookie", $"session={_session}; Max-Age=86400; Path=/");
            }
            else if (request.Url.AbsolutePath == "/comment" && request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var text = await reader.ReadToEndAsync();
                response.StatusCode = signedIn && !_muted && text.Length > 0 ? 200 : 403;
                if (response.StatusCode == 200) Comments.Enqueue(text);
            }
            else
            {
                response.ContentType = "text/html; charset=utf-8";
                body = "<!doctype html><meta charset=\"utf-8\"><title>直播间</title>" + (signedIn ? LoggedInBody : LoggedOutBody);
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
    }
}
