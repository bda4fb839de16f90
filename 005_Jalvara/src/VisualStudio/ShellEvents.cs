/*
 * Reports whether shell shutdown has started, and raises a static event when it begins. Both rely
 * on a single lazily created listener that advises IVsShell property changes. The listener reads
 * the current shell properties once after advising. Later changes arrive through
 * OnShellPropertyChange, and only a change to ShutdownStarted raises the static event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Jalvara.VisualStudio
{
  public sealed class ShellEvents
  {
    private static EventHandler s_shutdownStarted;
    /// <summary>
    /// Subscribing creates the listener that raises the event, after adding the handler so the
    /// initial read reaches it.
    /// </summary>
    public static event EventHandler ShutdownStarted
    {
      add
      {
        s_shutdownStarted += value;
        var _ = Listener;
      }
      remove => s_shutdownStarted -= value;
    }

    private static ShellPropertyListener s_listener;
    /// <summary>
    /// The listener is created on first access, whether that access comes from subscribing or from
    /// reading ShellIsShuttingDown.
    /// </summary>
    private static ShellPropertyListener Listener => s_listener ?? (s_listener = new ShellPropertyListener());

    /// <summary>
    /// Reading this on first use creates and advises the listener.
    /// </summary>
    public static bool ShellIsShuttingDown => Listener.ShutdownStarted;
    private sealed class ShellPropertyListener : IVsShellPropertyEvents, INotifyPropertyChanged
    {
      private uint cookie;
      private bool shutdownStarted;
      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Stores the value and raises PropertyChanged only when it actually differs, and returns
      /// whether it did. For example, false→true returns true, while true→true returns false and
      /// raises nothing.
      /// </summary>
      private bool SetProperty<T>(ref T value, T newValue, [CallerMemberName]string propertyName = null)
      {
        if(!EqualityComparer<T>.Default.Equals(value, newValue))
        {
          value = newValue;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
          return true;
        }
        return false;
      }

      public bool ShutdownStarted
      {
        get => shutdownStarted;
        private set
        {
          // The static event fires only on an actual change, so repeated shutdown notifications
          // with the same value do not fire it again.
          if(SetProperty(ref shutdownStarted, value))
          {
            s_shutdownStarted?.Invoke(this, EventArgs.Empty);
          }
        }
      }
      /// <summary>
      /// These auto-properties bypass SetProperty, so changes to them raise no PropertyChanged.
      /// </summary>
      public bool Initialized { get; private set; }
      public bool Modal { get; private set; }
      public bool ExecutingCommand { get; private set; }

      internal ShellPropertyListener()
      {
        var threadService = Platform.PlatformServices.ThreadService;
        var shell = ServiceProvider.GlobalProvider.GetService<SVsShell, IVsShell>();
        // Advising and the initial read happen on the UI thread. From any other thread, the same
        // steps are handed to RunOnUiThread.
        if (threadService.CheckAccess())
        {
          shell.AdviseShellPropertyChanges(this, out cookie).NoFail();
          initialize(shell);
        }
        else
        {
          threadService.RunOnUiThread(() =>
          {
            shell.AdviseShellPropertyChanges(this, out cookie).NoFail();
            initialize(shell);
          });
        }
      }

      /// <summary>
      /// If shutdown has already begun, the initial read flips ShutdownStarted and fires the static
      /// event during construction.
      /// </summary>
      private void initialize(IVsShell shell)
      {
        ShutdownStarted = shell.GetProperty<bool>(__VSSPROPID6.VSSPROPID_ShutdownStarted, VS.UnboxAsBool);
        Initialized = shell.GetProperty<bool>(__VSSPROPID4.VSSPROPID_ShellInitialized, VS.UnboxAsBool);
        Modal = shell.GetProperty<bool>(__VSSPROPID4.VSSPROPID_IsModal, VS.UnboxAsBool);
        ExecutingCommand = shell.GetProperty<bool>(__VSSPROPID4.VSSPROPID_IsExecutingCommand, VS.UnboxAsBool);
      }

      /// <summary>
      /// Converts the variant to bool for the four tracked properties and ignores every other
      /// property ID. It returns S_OK in all cases.
      /// </summary>
      public int OnShellPropertyChange(int propid, object var)
      {
        switch (propid)
        {
          case (int)__VSSPROPID6.VSSPROPID_ShutdownStarted:
            ShutdownStarted = Convert.ToBoolean(var);
            break;
          case (int)__VSSPROPID4.VSSPROPID_ShellInitialized:
            Initialized = Convert.ToBoolean(var);
            break;
          case (int)__VSSPROPID4.VSSPROPID_IsModal:
            Modal = Convert.ToBoolean(var);
            break;
          case (int)__VSSPROPID4.VSSPROPID_IsExecutingCommand:
            ExecutingCommand = Convert.ToBoolean(var);
            break;
          default:
            break;
        }

        return VSConstants.S_OK;
      }
    }
  }
}
