/*
 * Windows helpers: an owner window that brings message boxes to the front, flattening of exception
 * chains into one logged message, and mapping of four built-in account names to the names the
 * system reports.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace InstallerUtilities
{
  internal static class Windows
  {
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    /// <summary>
    /// The form is never shown. Its handle is pushed to the foreground so that a box it owns
    /// appears on top.
    /// </summary>
    internal static System.Windows.Forms.IWin32Window CreateTopMostWindow()
    {
      var win = new System.Windows.Forms.Form();
      SetForegroundWindow(win.Handle);
      return win;
    }

    public static string GetExceptionMessages(Exception ex)
    {
      string messages = ex.Message;
      // Each inner exception adds a bracketed line, so an outer "A" wrapping "B" gives "A\n[B]".
      while (ex.InnerException != null)
      {
        ex = ex.InnerException;
        messages += "\n[" + ex.Message + "]";
      }
      Logging.UpdateLogFile(string.Format("EXCEPTION: {0}", messages));
      return messages;
    }

    public static string TranslateSecurityIdentifier(string sid)
    {
      string accountName = sid;
      Logging.UpdateLogFile("Translating SID: " + sid);

      // Only these four exact, case-sensitive names are translated through their well-known SIDs
      // into the system's account name; any other input is returned unchanged.
      if (sid == "NT AUTHORITY\\SYSTEM")
      {
        accountName = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount)).Value;
      }
      else if (sid == "NT AUTHORITY\\LOCAL SERVICE")
      {
        accountName = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null).Translate(typeof(NTAccount)).Value;
      }
      else if (sid == "NT AUTHORITY\\NETWORK SERVICE")
      {
        accountName = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null).Translate(typeof(NTAccount)).Value;
      }
      else if (sid == "NT AUTHORITY\\ANONYMOUS LOGON")
      {
        accountName = new SecurityIdentifier(WellKnownSidType.AnonymousSid, null).Translate(typeof(NTAccount)).Value;
      }

      return accountName;
    }

    /// <summary>
    /// Display a message box that is guaranteed to be topmost.
    /// </summary>
    /// <param name="message">Message displayed in box</param>
    /// <param name="caption">Optional caption displayed in title bar of message box</param>
    public static void ShowMessage(string message, string caption = null)
    {
      if (String.IsNullOrEmpty(caption))
      {
        caption = Localization.L.Instance.__("KEY_TITLE_INSTALLER_UTILITIES");
      }
      // The owner form is disposed once the box closes.
      using (var owner = (System.Windows.Forms.Form)CreateTopMostWindow())
      {
        System.Windows.Forms.MessageBox.Show(owner, message, caption);
      }
    }
  }
}
