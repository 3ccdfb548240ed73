/*
 * Runs a game launcher that checks remote version texts, downloads and unpacks a zip of the game
 * into a folder under the user's application data, and then lets the user start the game. Start
 * fixes the install folder and language and begins the check; Update then advances the
 * eInstallerStatus state machine at most one step per frame, using WWW coroutines for the small
 * version texts and the nested FileDownload class for the archive. OnGUI draws the screen, and its
 * buttons call StartUpdate, StopUpdate and StartRepair to move the state. UpdateFailed is the
 * shared error exit that resets the run and shows the alert.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.BZip2;

public class Updater : MonoBehaviour
{
	/// <summary>
	/// Downloads one archive with a hand-written HTTP/1.1 GET over a TCP socket. Start must run
	/// first to send the request, read the headers and open the target file; Update is then polled
	/// until it returns true, or Stop ends the transfer early.
	/// </summary>
	public class FileDownload
	{
		private string host = "www.updates.example";
		private string uri = "/game/updatepc/GameExe.zip";
		public uint contentLength;
		public int bytesReceived = 0;
		private int read;
		private NetworkStream networkStream;
		private FileStream fileStream;
		private Socket client;
		
		public FileDownload()
		{
		}

		/// <summary>
		/// Returns an empty string on success or the exception text on any failure, so the caller
		/// checks the result instead of catching. The English archive is requested when
		/// Localize.iLanguage is 1.
		/// </summary>
		public string Start(string _szDestinationFile)
		{
			try
			{
				if (Localize.iLanguage == 1)
				{
					uri = "/game/updatepc/GameExe_en.zip";
				}

				string request = "GET " + uri.Replace(" ", "%20") + " HTTP/1.1\r\n" + "Host: " + host + "\r\n" + "User-Agent: undefined\r\n" + "Connection: close\r\n" + "\r\n";
				
				client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
				client.Connect(host, 80);
				networkStream = new NetworkStream(client);

				Byte[] bytesRequest = System.Text.Encoding.Default.GetBytes(request);
				networkStream.Write(bytesRequest, 0, bytesRequest.Length);

				BinaryReader reader = new BinaryReader(networkStream, System.Text.Encoding.Default);
				string response = string.Empty;
				string line;
				// Reads header lines one character at a time until the blank line that ends them;
				// each line stops at the carriage return, and the following line feed is read and
				// discarded, so the stream is left at the first body byte.
				do
				{
					line = string.Empty;
					char ch = '\0';
					do
					{
						ch = reader.ReadChar();
						if (ch == '\r') break;
						line += ch;
					} while (true);
					ch = reader.ReadChar(); // \n
					response += line + "\r\n";
				} while (line.Length > 0);
				
				UnityEngine.Debug.Log(response);
				if (!Regex.IsMatch(response, @"^HTTP/\S+ 200\b"))
					throw new IOException(response.Substring(0, response.IndexOf('\r')));

				var regex = new Regex(@"(?<=Content-Length:\s)\d+", RegexOptions.IgnoreCase);
				// The lookbehind takes the digits after "Content-Length: " in any letter case;
				// with no such header the match is empty, uint.Parse throws, and the catch reports
				// it as a failure.
				contentLength = uint.Parse(regex.Match(response).Value);
				
				fileStream = new FileStream(_szDestinationFile, FileMode.Create);
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
			return string.Empty;
		}

		public void Stop()
		{
			if (fileStream != null)
				fileStream.Close();
			client.Close();
		}

		/// <summary>
		/// Reads at most one 256 KiB chunk per call, and only when Poll with a zero timeout says
		/// data is waiting, so a frame never blocks. For 524288 of 2097152 bytes, perc becomes
		/// 0.25. On reaching contentLength it flushes and closes the file and socket, sets perc to
		/// 1 and returns true; a zero-byte read before then throws.
		/// </summary>
		public bool Update(ref float perc)
		{
			byte[] bufferData = new byte[1024*256];
			if (bytesReceived < contentLength)
			{
				if (client.Poll(0, SelectMode.SelectRead))
				{
					read = networkStream.Read(bufferData, 0, bufferData.Length);
					if (read == 0)
						throw new IOException("Connection closed after " + bytesReceived + " of " + contentLength + " bytes");
					bytesReceived += read;
					fileStream.Write(bufferData, 0, read);
				}
				perc = (float)bytesReceived / contentLength;
				
				return false;
			}
			
			fileStream.Flush();
			fileStream.Close();
			client.Close();
			perc = 1;
			return true;
		}
	}

   	private Updater.eInstallerStatus m_eStatusInstaller = Updater.eInstallerStatus.NONE;
	/// <summary>
	/// Version of this launcher, compared as a string with the downloaded launcher-version text;
	/// any difference halts the run and asks the user to get a new installer.
	/// </summary>
	private string UPDATE_VERSION = "1";
	private string m_szUpdateVersion = string.Empty;
	private bool m_bVersionReady = false;
	private bool m_bRequestRepairing = false;
	private bool m_bUpdating = false;
	public bool m_bShowAlert = false;
	private bool m_bVersionUpdaterReady = false;
	private bool m_bYouShoulDownloadtheInstallerAgain = false;

	
	/// <summary>
	/// Installed version read from version.txt; it keeps its current value when the file can't be
	/// read, so a missing file leads to a download whenever the fetched text differs.
	/// </summary>
	private string CurrentVersion = "uknown";
	private float m_fprogress = 0;

	public Texture progressBarEmpty;
	public Texture progressBarFull;
	public Texture sfondo;
	public Texture Texture_button_play;
	public Texture Texture_button_play_en;
	public Texture warning_panel;
	
	public bool m_bShowDebugButtons = false;
	public GUIStyle m_gStyleWindows;
	
	public string m_szAlertMessage = string.Empty;
	private string m_szVersionOfUpdater = string.Empty;
	private Vector2 m_vSize = new Vector2( 340,89);
	private Vector2 m_vPos = new Vector2( 32,379);
	private string feedback = string.Empty;
	
	private string m_szInstallGameDirectory = string.Empty;
	
	/// <summary>
	/// Normal order: CHECKING_VERSION, WAITING_UPDATER_VERSION, CHECKING_GAME_VERSION,
	/// WAITING_VERSION, then READY_TO_PLAY or DOWNLOADING_NEW_VERSION, DOWNLOADING, DECOMPRESSING,
	/// READY_TO_PLAY. CHECKING states send a request and move on in the same frame; WAITING states
	/// poll flags set by coroutines.
	/// </summary>
	enum eInstallerStatus
	{
		NONE,
		CHECKING_GAME_VERSION,
		
		WAITING_UPDATER_VERSION,

		CHECKING_VERSION,
		WAITING_VERSION,
		DOWNLOADING_NEW_VERSION,

		DOWNLOADING,
		DECOMPRESSING,
		READY_TO_PLAY
	}
	
	public void StartUpdate()
{
    	m_eStatusInstaller = Updater.eInstallerStatus.CHECKING_VERSION;
		m_bUpdating = true;
}

public void StopUpdate()
{
    feedback = Localize.GetText(Localize.eStringType.TEXT_INSTALLAZIONE_ANNULLATA);
    m_fprogress = 0f;
    if (this.file != null)
    {
        this.file.Stop();
    }
    m_eStatusInstaller = Updater.eInstallerStatus.NONE;
    m_bRequestRepairing = false;
    m_bUpdating = false;
}

public void StartRepair()
{
    m_bRequestRepairing = true;
    m_eStatusInstaller = Updater.eInstallerStatus.DOWNLOADING_NEW_VERSION;
    m_bUpdating = true;
}

/// <summary>
/// A non-empty message opens the alert panel, then StopUpdate resets the run to idle. If game.exe
/// already exists the state becomes READY_TO_PLAY, so the Play button still appears after a failed
/// update.
/// </summary>
public void UpdateFailed(string _szError) 
{
	if (_szError != string.Empty)
	{
		m_bShowAlert = true;
   		m_szAlertMessage = _szError;
	}
	StopUpdate();
	if (System.IO.File.Exists(this.m_szInstallGameDirectory + "game.exe"))
	{
		m_eStatusInstaller = Updater.eInstallerStatus.READY_TO_PLAY;
	}
	
}

/// <summary>
/// Draws the empty bar, then the full bar cropped to the progress with 29-pixel end caps always
/// shown. At progress 0.5 the width is 29 + 282 * 0.5 = 170, and since margin is about 29/340 the
/// texture coordinate is 0.085 + 0.829 * 0.5, about 0.5, keeping the image unstretched.
/// </summary>
public void DrawProgressBar()
{
	GUI.DrawTexture(new Rect(m_vPos.x, m_vPos.y, m_vSize.x, m_vSize.y), progressBarEmpty);
	float margin = 0.08529412f;
	GUI.DrawTextureWithTexCoords(new Rect(m_vPos.x, m_vPos.y, 29 + (m_vSize.x - 58) * Mathf.Clamp01(m_fprogress), m_vSize.y), progressBarFull, new Rect(0, 0, margin + (1-margin*2) * Mathf.Clamp01(m_fprogress), 1));
}

private void SaveToSite(string _logdata)
{
    string url = "http://www.updates.example/game/save_crash.php";

    WWWForm form = new WWWForm();
    form.AddField("data", _logdata);

    WWW www = new WWW(url,form);
    StartCoroutine(WaitForRequest(www));
}

private IEnumerator WaitForRequest(WWW www)
{
    yield return www;

    if (www.error == null)
    {
    }
}

/// <summary>
/// Registered in Start as the log callback, so each Unity log message is sent through SaveToSite
/// with its type, text, Unity stack trace and the current managed stack.
/// </summary>
private void HandleException(string condition, string stackTrace, LogType type)
{
    System.Diagnostics.StackTrace stack = new System.Diagnostics.StackTrace(true);
    string stacktracePlayer = stack.ToString();
    //Save to log
    SaveToSite(type + " " + condition + " \n" + stackTrace + "\n" + stacktracePlayer);
}

void Schioppa()
{
}

/// <summary>
/// Runs once before the first Update: hooks logging, ensures the install folder exists, picks
/// Italian only for an Italian system language, appends the trailing separator so file names can be
/// appended directly, and starts the check.
/// </summary>
void Start () 
{
    Application.RegisterLogCallback(new Application.LogCallback(HandleException));
    Schioppa();
    m_szInstallGameDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + System.IO.Path.DirectorySeparatorChar + "BurracoePinelle";

    if (!System.IO.Directory.Exists(m_szInstallGameDirectory))
    {
        System.IO.Directory.CreateDirectory(m_szInstallGameDirectory);
    }

    Localize.iLanguage = 1;
    if (Application.systemLanguage == SystemLanguage.Italian)
    {
        Localize.iLanguage = 0;
    }
	
    m_szInstallGameDirectory = m_szInstallGameDirectory + System.IO.Path.DirectorySeparatorChar;
    UnityEngine.Debug.Log(m_szInstallGameDirectory);

	StartUpdate();

}

public void DownloadFileStart()
{
	
}

/// <summary>
/// Extracts each file entry under outFolder, creating subfolders as needed and skipping directory
/// entries. Any exception is reported through UpdateFailed and gives false; the archive is closed
/// either way.
/// </summary>
public bool ExtractZipFile(string archiveFilenameIn, string password, string outFolder) {
		bool result = true;
		ZipFile zf = null;
		try {
			FileStream fs = System.IO.File.OpenRead(archiveFilenameIn);
			zf = new ZipFile(fs);
			if (!String.IsNullOrEmpty(password)) {
				zf.Password = password;
			}
			foreach (ZipEntry zipEntry in zf) {
				if (!zipEntry.IsFile) {
					continue;			// Ignore directories
				}
				String entryFileName = zipEntry.Name;

				byte[] buffer = new byte[4096];
				Stream zipStream = zf.GetInputStream(zipEntry);

				// The resolved entry path must start with the resolved output folder; a name such
				// as ../x resolves elsewhere and aborts the whole extraction with a ZipException.
				String fullZipToPath = Path.GetFullPath(Path.Combine(outFolder, entryFileName));
				if (!fullZipToPath.StartsWith(Path.GetFullPath(outFolder), StringComparison.Ordinal))
					throw new ZipException("Entry outside the install folder: " + entryFileName);
				string directoryName = Path.GetDirectoryName(fullZipToPath);
				if (directoryName.Length > 0)
					Directory.CreateDirectory(directoryName);

				// The "using" will close the stream even if an exception occurs.
				using (FileStream streamWriter = File.Create(fullZipToPath))
				{
					ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zipStream, streamWriter, buffer);
				}
			}
		} catch(Exception ex) {
			result = false;
			UpdateFailed(ex.ToString());
			UnityEngine.Debug.Log(ex.ToString());
			
		} finally {
			if (zf != null) {
				zf.IsStreamOwner = true; // Makes close also shut the underlying stream
				zf.Close(); // Ensure we release resources
			}
		}
		return result;
	}

	/// <summary>
	/// Waits for the game-version request; on success stores the text and sets m_bVersionReady for
	/// WAITING_VERSION, otherwise fails the run.
	/// </summary>
	public IEnumerator WaitForGetRequest(WWW www)
    {
		yield return www;

		if (www.error == null)
		{
			UnityEngine.Debug.Log("Version Ok!: " + www.text);	
			m_szUpdateVersion = www.text;
			m_bVersionReady = true;
		}
		else 
		{
			UnityEngine.Debug.Log("Version www Error: " + www.error);
			UpdateFailed(www.error);
		}
    }
	
	public IEnumerator WaitForGetRequestUpdate(WWW www)
    {
		yield return www;

		if (www.error == null)
		{
			UnityEngine.Debug.Log("Update Version Ok!: " + www.text);	
			m_szVersionOfUpdater = www.text;
			m_bVersionUpdaterReady = true;
		}
		else
		{
			UnityEngine.Debug.Log("Update Version www Error: " + www.error);
			UpdateFailed(www.error);
		}
    }
	
	private void GetRequestVersion(string _szUrl)
	{
		WWW www = new WWW (_szUrl);
		StartCoroutine(WaitForGetRequest (www));
	}
	
	private void GetRequestUpdateVersion(string _szUrl)
	{
		WWW www = new WWW (_szUrl);
		StartCoroutine(WaitForGetRequestUpdate (www));
	}
	
	FileDownload file;
 	bool updating = false;
 	float updatePerc = 0;
	// Update is called once per frame
	void Update () 
	{
		// Advances the installer by at most one state per frame; NONE has no case and does
		// nothing.
		switch(m_eStatusInstaller)
		{	
			case Updater.eInstallerStatus.CHECKING_VERSION:
				GetRequestUpdateVersion("http://www.updates.example/game/updatepc/updateversion.txt");
				m_eStatusInstaller = Updater.eInstallerStatus.WAITING_UPDATER_VERSION;
			break;
			case Updater.eInstallerStatus.WAITING_UPDATER_VERSION:
				if (m_bVersionUpdaterReady)
				{
					// On a mismatch the state stays here and the alert is set again on every frame
					// until the user leaves through the alert button.
					if (UPDATE_VERSION != m_szVersionOfUpdater)
					{
						m_bYouShoulDownloadtheInstallerAgain = true;
						m_bShowAlert = true;
						m_szAlertMessage = Localize.GetText(Localize.eStringType.TEXT_GAME_INSTALLER_OLD_MESSAGE);
						return;
					}
					
					m_eStatusInstaller = Updater.eInstallerStatus.CHECKING_GAME_VERSION;
				}
			break;	
			
			case Updater.eInstallerStatus.CHECKING_GAME_VERSION:
	            if (Localize.iLanguage == 0)
	            {
	                GetRequestVersion("http://www.updates.example/game/updatepc/version.txt");
	            }
	            else
	            {
	                GetRequestVersion("http://www.updates.example/game/updatepc/version_en.txt");
	            }
				m_eStatusInstaller = Updater.eInstallerStatus.WAITING_VERSION;
			break;
			
			case Updater.eInstallerStatus.WAITING_VERSION:
				if (m_bVersionReady)
				{
					//qui procedo a leggere il file di versione
					try
					{
						// Equality below is plain string comparison, so a trailing newline in
						// either text counts as a different version and triggers a download.
						CurrentVersion = System.IO.File.ReadAllText( m_szInstallGameDirectory + "version.txt");
					}
					catch (IOException e)
					{
    						
					}
					if (CurrentVersion != m_szUpdateVersion)
					{
						m_eStatusInstaller = Updater.eInstallerStatus.DOWNLOADING_NEW_VERSION;
					}
					else 
					{
                        feedback = Localize.GetText(Localize.eStringType.TEXT_GAME_ALREADY_UPDATED);
						m_eStatusInstaller = Updater.eInstallerStatus.READY_TO_PLAY;
					}
				}
			break;
			
			case Updater.eInstallerStatus.DOWNLOADING_NEW_VERSION:
                feedback = Localize.GetText(Localize.eStringType.TEXT_DOWNLADING) + m_szUpdateVersion + "...";
				// Start connects and reads the headers synchronously on this frame; a non-empty
				// result sends the run to UpdateFailed instead of DOWNLOADING.
				this.file = new FileDownload();
				string szStart = file.Start(m_szInstallGameDirectory + "BurracoExe.zip");
				if (szStart != string.Empty)
				{
					UpdateFailed(szStart);
				}
				else
				{
					updating = true;
					m_eStatusInstaller = Updater.eInstallerStatus.DOWNLOADING;
				}
			break;
			
			case Updater.eInstallerStatus.DOWNLOADING:
			try
			{
				if (this.file != null)
				{
					if (this.file.Update(ref updatePerc))
					{
						m_eStatusInstaller = Updater.eInstallerStatus.DECOMPRESSING;
						updating = false;
						this.file = null;
					}
					m_fprogress = updatePerc;
				}
			}
			catch (Exception e) {
				UpdateFailed(e.ToString());
			}
			break;
			
			case Updater.eInstallerStatus.DECOMPRESSING:
                feedback = Localize.GetText(Localize.eStringType.TEXT_DECOMPRESSING);
				if (ExtractZipFile(m_szInstallGameDirectory + "BurracoExe.zip", string.Empty, m_szInstallGameDirectory))
				{
                    feedback = Localize.GetText(Localize.eStringType.TEXT_UPDATE_COMPLETED);
					m_eStatusInstaller = Updater.eInstallerStatus.READY_TO_PLAY;
				}
				else
				{
					UpdateFailed(Localize.GetText(Localize.eStringType.TEXT_GAME_DECOMPRESSING_FAILED));					
				}
				
				m_fprogress = updatePerc;
			break;
			
			case Updater.eInstallerStatus.READY_TO_PLAY:
				m_bUpdating = false;
			break;
		}
	}
	
	/// <summary>
	/// Redrawn for each GUI event: background, progress bar and feedback always appear, buttons
	/// depend on state and flags, and the alert panel comes last so it is drawn on top.
	/// </summary>
	void OnGUI () {
	
		GUI.DrawTexture(new Rect(0,0,640,480), sfondo);

		
		DrawProgressBar();
		if (!m_bYouShoulDownloadtheInstallerAgain)
		{
			if (GUI.Button(new Rect(402, 386, 112, 36), Localize.GetText(Localize.eStringType.TEXT_GAME_RIPARA)))
			{
				StopUpdate();
				StartRepair();
			}
			
			if (m_bUpdating)
			{
				if (GUI.Button(new Rect(402, 428, 112, 36), Localize.GetText(Localize.eStringType.TEXT_GAME_ANNULLA)))
				{
					StopUpdate();
					UpdateFailed(string.Empty);
				}
			}
			else if (m_eStatusInstaller != Updater.eInstallerStatus.READY_TO_PLAY)
			{
				if (GUI.Button(new Rect(402, 428, 112, 36), Localize.GetText(Localize.eStringType.TEXT_GAME_UPDATE)))
				{
					StartUpdate();
				}
			}
			
			
			if (m_eStatusInstaller == Updater.eInstallerStatus.READY_TO_PLAY )
			{
                Texture p_texture = Texture_button_play;
                if (Localize.iLanguage == 1)
                {
                    p_texture = Texture_button_play_en;
                }
				if(GUI.Button (new Rect(528, 369, 108, 108),p_texture, GUI.skin.label)) {
					System.Diagnostics.Process.Start(m_szInstallGameDirectory + "game.exe");
					Application.Quit();
				}
			}
		}
		GUIStyle p_style = GUI.skin.GetStyle("Label");
        p_style.alignment = TextAnchor.UpperCenter;
        GUI.Label(new Rect(62, 389, 286, 22), this.feedback, p_style);
		
		if (m_bShowAlert)
		{
			float _fX = 128;
			float _fY = 46;
			
			float _fWidth  = 383;
			float _fHeight = 245;
			GUI.DrawTexture(new Rect(_fX,_fY,_fWidth,_fHeight), warning_panel);
			
			GUI.color = new Color(242f/255f,159f/255f,15f/255f);
	
			GUI.Label(new Rect(_fX,_fY + 10,_fWidth,35), Localize.GetText(Localize.eStringType.TEXT_GAME_ALERT), m_gStyleWindows);
				GUI.color = Color.white;
		
			GUI.Label(new Rect(_fX + 10,_fY + 35,_fWidth - 20,_fHeight - 35), m_szAlertMessage, m_gStyleWindows);
            
			
			string str = Localize.GetText(Localize.eStringType.TEXT_GAME_CLOSE);
            if (m_bYouShoulDownloadtheInstallerAgain)
            {
                str = Localize.GetText(Localize.eStringType.TEXT_GAME_DOWNLOAD);
            }

			// Closing the alert shows Play again if game.exe exists; when the launcher is out of
			// date the button also opens the download page.
			if(GUI.Button (new Rect(221, 229, 198, 42), str))
			{
				m_bShowAlert = false;
				if (System.IO.File.Exists(this.m_szInstallGameDirectory + "game.exe"))
				{
					m_eStatusInstaller = Updater.eInstallerStatus.READY_TO_PLAY;
				}

                if (m_bYouShoulDownloadtheInstallerAgain)
                {
                    Application.OpenURL("http://www.updates.example/game/index.php?page=download");
                }
			}		
            
		}
	}
}
