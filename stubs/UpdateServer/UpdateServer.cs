// A plain stand-in for the game's update site, which is not here: serves the files of a folder on port 80
// and appends the launcher's log, posted to /game/save_crash.php, to crash.log in that folder.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

public static class UpdateServer
{
	public static HttpListener Start(string folder)
	{
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://+:80/");
		listener.Start();
		Task.Run(async () =>
		{
			while (listener.IsListening)
			{
				HttpListenerContext context = await listener.GetContextAsync();
				_ = Task.Run(() => Answer(context, folder));
			}
		});
		return listener;
	}

	static void Answer(HttpListenerContext context, string folder)
	{
		string path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
		if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/game/save_crash.php")
		{
			string data = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd())["data"];
			lock (folder)
				File.AppendAllText(Path.Combine(folder, "crash.log"), data + "\n");
		}
		else if (File.Exists(path))
		{
			byte[] bytes = File.ReadAllBytes(path);
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}
		else
		{
			context.Response.StatusCode = 404;
		}
		context.Response.Close();
	}

	static void Main(string[] args)
	{
		string folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "site");
		Start(folder);
		Console.WriteLine("Serving " + Path.GetFullPath(folder) + " on port 80");
		Thread.Sleep(Timeout.Infinite);
	}
}
