/*
 * Prints an AsyncWorker's progress reports to the console, adding the percentage when it is above
 * zero and skipping any message identical to the one printed just before it.
 */
using System;
using System.ComponentModel;

namespace Solid.Common
{
  public class ConsoleWorker : AsyncWorker
  {
    public ConsoleWorker()
    {
      this.ProgressChanged += new ProgressChangedEventHandler(OnWorkProgressChanged);
    }

    /// <summary>
    /// Because this field is static, the repeat check is shared by every ConsoleWorker and by
    /// direct WriteProgress calls.
    /// </summary>
    static string LastMessage;

    protected virtual void OnWorkProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      if (e.ProgressPercentage > 0)
        WriteProgress(string.Format("{0} ({1}%)", (string)e.UserState, e.ProgressPercentage));
      else
        WriteProgress((string)e.UserState);
    }

    public static void WriteProgress(string Status)
    {
      if (Status != null && LastMessage != Status)
      {
        Console.WriteLine(Status);
        LastMessage = Status;
      }
    }
  }
}
