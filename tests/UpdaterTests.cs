/*
 * Builds a fresh update site for every test and drives the launcher against it frame by frame,
 * checking both its screen text and the files it leaves behind. The constructor rewrites the site
 * folder with an installer version and with an Italian and an English game, each zipped with a
 * version file and a shell script named game.exe. It also points XDG_CONFIG_HOME, where .NET finds
 * the application-data folder on Unix, at a new temporary directory. Until and its helpers reuse
 * one PlayerLoop, so the launcher's Start runs once unless Restart drops the loop. Clicks go
 * through the engine's shared Clicks queue, and the console is captured so that printed addresses
 * can be checked.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.BZip2;
using UnityEngine;
using Xunit;

// The jobs' tests run the launcher as the start does, against the update-site stand-in; they share the engine's statics and run one at a time.
public class UpdaterTests
{
	static string site = Directory.CreateTempSubdirectory().FullName;
	static HttpListener server = UpdateServer.Start(site);
	string updatepc = Path.Combine(site, "game", "updatepc");
	string appData = Directory.CreateTempSubdirectory().FullName;
	StringWriter console = new StringWriter();
	PlayerLoop loop;

	public UpdaterTests()
	{
		// Deleting the whole folder also removes crash.log and any earlier zips; the next line
		// recreates the site folder as the parent of updatepc, and the running server keeps
		// serving the same path.
		Directory.Delete(site, true);
		Directory.CreateDirectory(updatepc);
		File.WriteAllText(Path.Combine(updatepc, "updateversion.txt"), "1");
		Publish("version.txt", "GameExe.zip", "2.0 it");
		Publish("version_en.txt", "GameExe_en.zip", "2.0 en");
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
		CultureInfo.CurrentUICulture = new CultureInfo("en-US");
		Console.SetOut(console);
	}

	void Publish(string versionFile, string zipFile, string version)
	{
		File.WriteAllText(Path.Combine(updatepc, versionFile), version);
		using (ZipArchive zip = ZipFile.Open(Path.Combine(updatepc, zipFile), ZipArchiveMode.Create))
		{
			foreach (var entry in new[] { ("version.txt", version), ("game.exe", "#!/bin/sh\ntouch \"$0.ran\"\n") })
			{
				using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry.Item1).Open()))
					writer.Write(entry.Item2);
			}
		}
	}

	string Install(string file)
	{
		// Single throws unless the launcher made exactly one folder under appData, so this also
		// checks where it installs.
		return Path.Combine(Directory.GetDirectories(appData).Single(), file);
	}

	// starts the launcher when it is not running, then runs frames until the condition holds
	void Until(Func<string, bool> until)
	{
		loop = loop ?? new PlayerLoop(Program.CreateUpdater());
		int frames = 0;
		// Run checks the condition before every frame, so after 1000 frames that fail it, the
		// TimeoutException carries the last screen and ends the test.
		loop.Run(screen => until(screen) || (++frames > 1000 ? throw new TimeoutException(screen) : false));
	}

	void Run(string text)
	{
		Until(screen => screen.Contains(text));
	}

	void Restart(string text)
	{
		loop = null;
		Run(text);
	}

	static void Eventually(Func<bool> done)
	{
		for (int i = 0; !done(); i++)
		{
			// 100 polls 100 ms apart give about ten seconds before the assertion fails.
			Assert.True(i < 100);
			Thread.Sleep(100);
		}
	}

	[Fact]
	public void BZip2CompressThenDecompressGivesTheBytesBack()
	{
		// 500 copies of the 13-character text make 6500 bytes, repetitive enough for bzip2 to
		// shrink.
		byte[] data = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("launcher log ", 500)));
		MemoryStream compressed = new MemoryStream();
		BZip2.Compress(new MemoryStream(data), compressed, false, 9);
		MemoryStream decompressed = new MemoryStream();
		BZip2.Decompress(new MemoryStream(compressed.ToArray()), decompressed, false);
		Assert.Equal(data, decompressed.ToArray());
	}

	[Fact]
	public void FreshInstallDownloadsAndUnpacksTheEnglishGame()
	{
		Run("Update completed.");
		// The play button's caption is its Texture field's name, because CreateUpdater names each
		// texture after its field.
		Assert.Contains("[Texture_button_play_en]", loop.Screen);
		Assert.Equal("2.0 en", File.ReadAllText(Install("version.txt")));
		Assert.True(File.Exists(Install("game.exe")));
	}

	[Fact]
	public void UpToDateGameIsNotDownloaded()
	{
		Run("Update completed.");
		File.Delete(Install("game.exe"));
		// With the site's version unchanged, a new launcher skips the download, so the deleted
		// game.exe stays gone.
		Restart("The game is updated.");
		Assert.False(File.Exists(Install("game.exe")));
	}

	[Fact]
	public void ItalianUiFetchesTheItalianVersion()
	{
		CultureInfo.CurrentUICulture = new CultureInfo("it-IT");
		Run("Aggiornamento completato.");
		Assert.Contains("[Ripara]", loop.Screen);
		Assert.Equal("2.0 it", File.ReadAllText(Install("version.txt")));
	}

	[Fact]
	public void OldInstallerSendsTheUserToTheSite()
	{
		// Raising the site's installer version above the "1" set by the constructor makes the
		// launcher show the reinstall message.
		File.WriteAllText(Path.Combine(updatepc, "updateversion.txt"), "2");
		Run("You should downwload and install the new version of the game");
		PlayerLoop.Clicks.Enqueue("Go to the site");
		// The address reaches the captured console because the engine's OpenURL prints it.
		Until(screen => console.ToString().Contains("http://www.updates.example/game/index.php?page=download"));
	}

	[Fact]
	public void GameThatIsNoZipFailsToUnpack()
	{
		File.WriteAllText(Path.Combine(updatepc, "GameExe_en.zip"), "no zip");
		Run("Decompressing files failed");
		PlayerLoop.Clicks.Enqueue("Close");
		Until(screen => !screen.Contains("Decompressing files failed"));
		Assert.Contains("[Update]", loop.Screen);
	}

	[Fact]
	public void EntryOutsideTheInstallFolderFailsToUnpack()
	{
		using (ZipArchive zip = ZipFile.Open(Path.Combine(updatepc, "GameExe_en.zip"), ZipArchiveMode.Update))
			zip.CreateEntry("../outside.txt");
		Run("Decompressing files failed");
		Assert.False(File.Exists(Path.Combine(appData, "outside.txt")));
	}

	[Fact]
	public void FileThatCannotBeWrittenFailsToUnpack()
	{
		Run("Update completed.");
		File.Delete(Install("game.exe"));
		// A folder in place of game.exe makes writing that entry fail, and the raised version
		// forces a new download on restart.
		Directory.CreateDirectory(Install("game.exe"));
		File.WriteAllText(Path.Combine(updatepc, "version_en.txt"), "3.0 en");
		Restart("Decompressing files failed");
		Assert.Contains("[Update]", loop.Screen);
	}

	[Fact]
	public void DownloadCutShortFails()
	{
		// The site is stopped so the raw listener can take port 80 and answer with a body
		// promising 1000 bytes but sending two before closing.
		server.Stop();
		TcpListener cut = new TcpListener(IPAddress.Any, 80);
		cut.Start();
		try
		{
			Task.Run(() =>
			{
				using (Socket client = cut.AcceptSocket())
				{
					client.Receive(new byte[4096]);
					client.Send(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\nPK"));
				}
			});
			Updater.FileDownload download = new Updater.FileDownload();
			Assert.Equal(string.Empty, download.Start(Path.Combine(appData, "game.zip")));
			float perc = 0;
			// The cut stream must surface as an IOException from Update within Eventually's ten
			// seconds; a timeout would throw another exception type.
			Assert.Throws<IOException>(() => Eventually(() => download.Update(ref perc)));
		}
		finally
		{
			cut.Stop();
			// The server is static, so restarting it here keeps port 80 served for the tests that
			// follow.
			server = UpdateServer.Start(site);
		}
	}

	[Fact]
	public void MissingVersionFileShowsTheErrorAndUpdate()
	{
		File.Delete(Path.Combine(updatepc, "version_en.txt"));
		Run("404 Not Found");
		Assert.Contains("[Update]", loop.Screen);
	}

	[Fact]
	public void CancelInterruptsAndUpdateStartsAgain()
	{
		// Button dequeues only a click matching its caption, so this Cancel waits in the queue
		// until a Cancel button is drawn.
		PlayerLoop.Clicks.Enqueue("Cancel");
		Run("Installation interrupted.");
		int frames = 0;
		Until(screen => ++frames > 60);
		Assert.False(File.Exists(Install("game.exe")));
		PlayerLoop.Clicks.Enqueue("Update");
		Run("Update completed.");
		Assert.True(File.Exists(Install("game.exe")));
	}

	[Fact]
	public void RepairDownloadsAndUnpacksAgain()
	{
		Run("Update completed.");
		Restart("The game is updated.");
		File.Delete(Install("game.exe"));
		PlayerLoop.Clicks.Enqueue("Repair");
		Run("Update completed.");
		Assert.True(File.Exists(Install("game.exe")));
	}

	[Fact]
	public void PlayStartsTheGameAndQuits()
	{
		Run("Update completed.");
		// The file mode is set here so that the script can run; the script then creates
		// game.exe.ran.
		File.SetUnixFileMode(Install("game.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		PlayerLoop.Clicks.Enqueue("Texture_button_play_en");
		// Run ends only when the launcher quits, so this also checks that Play quits it within
		// 1000 frames.
		Until(screen => false);
		Eventually(() => File.Exists(Install("game.exe.ran")));
	}

	[Fact]
	public void LogIsPostedToTheSite()
	{
		Run("Update completed.");
		// The site appends each posted log to crash.log, which should then hold the version line.
		Eventually(() => File.Exists(Path.Combine(site, "crash.log")) && File.ReadAllText(Path.Combine(site, "crash.log")).Contains("Version Ok!: 2.0 en"));
	}
}
