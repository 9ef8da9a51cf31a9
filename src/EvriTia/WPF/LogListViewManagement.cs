/*
 * Appends timestamped lines to a WPF ListView from any thread by marshalling onto the control's
 * dispatcher. It keeps the view scrolled to the newest entry unless the user has selected an
 * earlier one.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace EvriTia.WPF {
    public class LogListViewManagement {
        public static void WriteParseLog(ListView lstLog,string strText, bool CRLF = true) {
            if (!lstLog.Dispatcher.CheckAccess()) {
                try {
                    // Re-enters on the UI thread. If the dispatcher cancels the call, the entry is
                    // dropped silently.
                    lstLog.Dispatcher.Invoke(() => {
                        WriteParseLog(lstLog, strText,CRLF);

                    });

                } catch (System.Threading.Tasks.TaskCanceledException) {
                }
                return;
            }
            strText = DateTime.Now.ToString() + " | " + strText;
            if (lstLog != null) {
                if (CRLF || lstLog.Items.Count == 0)
                    lstLog.Items.Add(strText);
                else {
                    // With CRLF false the new timestamped text is glued onto the last line, e.g.
                    // "t1 | A" plus "B" becomes "t1 | At2 | B".
                    lstLog.Items[lstLog.Items.Count - 1] = lstLog.Items[lstLog.Items.Count - 1]?.ToString() + strText;
                }

                // The view follows the tail only when nothing is selected or the selection sits at
                // Count - 2, which is the previous last item after an Add. The selection is then
                // cleared.
                if (lstLog.SelectedIndex == -1|| lstLog.SelectedIndex == lstLog.Items.Count - 2) {
                    lstLog.Items.MoveCurrentToLast();
                    lstLog.ScrollIntoView(lstLog.Items.CurrentItem);
                    lstLog.SelectedIndex = -1;
                }

            }

        }

    }
}
