/*
 * Returns fixed user-interface text for each message key in two languages, picked by the shared
 * static iLanguage. Callers set iLanguage once and then ask GetText for a key whenever they draw
 * text, so changing iLanguage changes every later lookup at once.
 */
using UnityEngine;

public class Localize
{
	/// <summary>
	/// Keys for every message GetText can produce; each member has its own case in GetText with one
	/// text for language 0 and one for language 1. A member without a matching case would make
	/// GetText return an empty string.
	/// </summary>
	public enum eStringType
	{
        TEXT_DOWNLADING,
        TEXT_UPDATE_COMPLETED,
        TEXT_DECOMPRESSING,
        TEXT_INSTALLAZIONE_ANNULLATA,
        TEXT_GAME_ALREADY_UPDATED,
        TEXT_GAME_RIPARA,
        TEXT_GAME_ANNULLA,
        TEXT_GAME_UPDATE,
        TEXT_GAME_ALERT,
        TEXT_GAME_CLOSE,
        TEXT_GAME_DECOMPRESSING_FAILED,
        TEXT_GAME_DOWNLOAD,
        TEXT_GAME_INSTALLER_OLD_MESSAGE
    };
    /// <summary>
    /// Selects the language for all lookups: 0 gives the Italian texts and 1 the English ones. It
    /// is public and static, so whoever changes it affects every caller; values other than 0 or 1
    /// match no branch.
    /// </summary>
    public static int iLanguage = 0;
    /// <summary>
    /// Finds the case for the key, then returns the text whose language index equals iLanguage; for
    /// example, with iLanguage 1 the key TEXT_GAME_CLOSE yields "Close".
    /// </summary>
    public static string GetText(Localize.eStringType _eString)
    {
        switch (_eString)
        {
            case Localize.eStringType.TEXT_DOWNLADING:
                if (iLanguage == 0)
                {
                    // The trailing space matters because the updater appends the version number
                    // directly after this text.
                    return "Aggiornamento versione ";
                }
                if (iLanguage == 1)
                {
                    return "Updating version ";
                }
                // Reached only when iLanguage is neither 0 nor 1; control then falls through to
                // the empty-string return below, as in every other case.
                break;
            case Localize.eStringType.TEXT_UPDATE_COMPLETED:
                if (iLanguage == 0)
                {
                    return "Aggiornamento completato.";
                }
                if (iLanguage == 1)
                {
                    return "Update completed.";
                }
                break;
            case Localize.eStringType.TEXT_DECOMPRESSING:
                if (iLanguage == 0)
                {
                    return "Decompressione files...";
                }
                if (iLanguage == 1)
                {
                    return "Files decompressing...";
                }
                break;
            case Localize.eStringType.TEXT_INSTALLAZIONE_ANNULLATA:
                if (iLanguage == 0)
                {
                    return "Installazione interrotta.";
                }
                if (iLanguage == 1)
                {
                    return "Installation interrupted.";
                }
                break;
            case Localize.eStringType.TEXT_GAME_ALREADY_UPDATED:
                if (iLanguage == 0)
                {
                    return "Il gioco e' aggiornato.";
                }
                if (iLanguage == 1)
                {
                    return "The game is updated.";
                }
                break;
            case Localize.eStringType.TEXT_GAME_RIPARA:
                if (iLanguage == 0)
                {
                    return "Ripara";
                }
                if (iLanguage == 1)
                {
                    return "Repair";
                }
                break;
            case Localize.eStringType.TEXT_GAME_ANNULLA:
                if (iLanguage == 0)
                {
                    return "Annulla";
                }
                if (iLanguage == 1)
                {
                    return "Cancel";
                }
                break;
            case Localize.eStringType.TEXT_GAME_UPDATE:
                if (iLanguage == 0)
                {
                    return "Aggiorna";
                }
                if (iLanguage == 1)
                {
                    return "Update";
                }
                break;
            case Localize.eStringType.TEXT_GAME_ALERT:
                if (iLanguage == 0)
                {
                    return "Errore";
                }
                if (iLanguage == 1)
                {
                    return "Error";
                }
                break;
            case Localize.eStringType.TEXT_GAME_CLOSE:
                if (iLanguage == 0)
                {
                    return "Chiudi";
                }
                if (iLanguage == 1)
                {
                    return "Close";
                }
                break;
            case Localize.eStringType.TEXT_GAME_DECOMPRESSING_FAILED:
                if (iLanguage == 0)
                {
                    return "Decompressione files fallita!";
                }
                if (iLanguage == 1)
                {
                    return "Decompressing files failed";
                }
                break;
            case Localize.eStringType.TEXT_GAME_DOWNLOAD:
                if (iLanguage == 0)
                {
                    return "Vai al sito";
                }
                if (iLanguage == 1)
                {
                    return "Go to the site";
                }
                break;
            case Localize.eStringType.TEXT_GAME_INSTALLER_OLD_MESSAGE:
                if (iLanguage == 0)
                {
                    return "Devi scaricare e installare la nuova versione del gioco";
                }
                if (iLanguage == 1)
                {
                    return "You should downwload and install the new version of the game";
                }
                break;
        }
        // Reached for an unknown key or an iLanguage outside 0 and 1, so callers get an empty
        // string rather than an exception and labels simply show nothing.
        return string.Empty;
    }
}
