/*
 * Sweeps the attenuation of each odometer channel in MainViewModel back and forth between its
 * limits and writes every step to the device. RunHandover moves the channels to their start values
 * and replaces the cancellation source. It then starts RunRepeatedly, which does the runs, and
 * UpdateGui, which copies the current values into HandoverAttenuation. Each run repeats steps
 * until every active channel has turned at a limit once more. Pause, Continue and Stop talk to the
 * worker through IsHandoverPaused, IsHandoverRunning, the token and the shared _pauseBetweenRuns
 * event, which also times the dwell waits. Manual up and down steps run on their own task.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZendaNia.BaseClasses;
using TelraRa;
using Serilog;

namespace ZendaNia.ViewModels
{
  public class HandoverViewModel : NotificationProvider
  {
    /// <summary>
    /// This event is shared by the dwell wait, the pause wait and the manual-step wait. Because it
    /// resets itself, each Set from Continue or Stop wakes only one waiting thread early.
    /// </summary>
    private readonly AutoResetEvent _pauseBetweenRuns = new AutoResetEvent(false);

    private int _dwellTime;

    private int _numberOfRuns;

    private int _currentRunNumber;

    private bool _runContinuously;

    private bool _isHandoverRunning;

    private bool _isManualHandoverPressed;

    private bool _isHandoverPaused;

    private bool _isStopPressed;

    /// <summary>
    /// RunHandover replaces this source on each start. InitializeHandover and StopHandover cancel
    /// it, so the RunRepeatedly and MakeSingleRun loops of the current session exit.
    /// </summary>
    private CancellationTokenSource _taskCancellation = new CancellationTokenSource();

    public ICommand RunHandoverCommand => new CommandHandler(RunHandover);

    public ICommand PauseHandoverCommand => new CommandHandler(PauseHandover);

    public ICommand ContinueHandoverCommand => new CommandHandler(ContinueHandover);

    public ICommand StopHandoverCommand => new CommandHandler(StopHandover);

    public ICommand ResetCommand => new CommandHandler(Reset);

    public ICommand RunOnceUpCommand
    {
      get
      {
        return new CommandHandler(
                (param) => MakeManualSingleStep(true)
                );
      }
    }
    public ICommand RunOnceDownCommand
    {
      get
      {
        return new CommandHandler(
                (param) => MakeManualSingleStep(false)
                );
      }
    }

    /// <summary>
    /// Run is visible only when the handover is neither running nor paused. Pause is visible only
    /// when it is running and not paused, and Continue only when it is running and paused. Both
    /// flag setters raise change notifications for all three.
    /// </summary>
    public Visibility RunHandoverButtonVisibility => IsHandoverRunning || IsHandoverPaused ? Visibility.Collapsed : Visibility.Visible;

    public Visibility PauseHandoverButtonVisibility => !IsHandoverRunning || IsHandoverPaused ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ContinueHandoverButtonVisibility => !IsHandoverRunning || !IsHandoverPaused ? Visibility.Collapsed : Visibility.Visible;

    public bool IsActiveView { get; set; }

    public bool IsStopPressed
    {
      get => _isStopPressed;
      set
      {
        _isStopPressed = value;
        OnPropertyChanged("IsStopPressed");
      }
    }

    public bool IsHandoverPaused
    {
      get => _isHandoverPaused;
      set
      {
        _isHandoverPaused = value;
        OnPropertyChanged("RunHandoverButtonVisibility");
        OnPropertyChanged("PauseHandoverButtonVisibility");
        OnPropertyChanged("ContinueHandoverButtonVisibility");
        OnPropertyChanged("IsHandoverPaused");
      }
    }

    public bool IsHandoverRunning
    {
      get => _isHandoverRunning;
      set
      {
        _isHandoverRunning = value;
        OnPropertyChanged("RunHandoverButtonVisibility");
        OnPropertyChanged("PauseHandoverButtonVisibility");
        OnPropertyChanged("ContinueHandoverButtonVisibility");
        OnPropertyChanged("IsHandoverRunning");
      }
    }

    public bool IsManualHandoverPressed
    {
      get => _isManualHandoverPressed;
      set
      {
        _isManualHandoverPressed = value;
        OnPropertyChanged("IsManualHandoverPressed");
      }
    }

    public bool RunContinuously
    {
      get => _runContinuously;
      set
      {
        _runContinuously = value;
        OnPropertyChanged("RunContinuously");
      }
    }

    public int DwellTime
    {
      get => _dwellTime;
      set
      {
        _dwellTime = value;
        OnPropertyChanged("DwellTime");
      }
    }

    public int NumberOfRuns
    {
      get => _numberOfRuns;
      set
      {
        _numberOfRuns = value;
        OnPropertyChanged("NumberOfRuns");
      }
    }

    public int CurrentRunNumber
    {
      get => _currentRunNumber;
      private set
      {
        _currentRunNumber = value;
        OnPropertyChanged("CurrentRunNumber");
      }
    }

    public MainViewModel MainViewModel { get; }

    public HandoverViewModel(MainViewModel vm)
    {
      MainViewModel = vm;
      InitializeHandover();

      // A device change resets the tab state and cancels any running session.
      vm.DeviceChanged += Vm_DeviceChanged;
    }

    private void Vm_DeviceChanged(object sender, EventArgs e)
    {
      InitializeHandover();
    }

    private void Reset(object obj)
    {
      Log.Debug($"[{MethodName(GetType().Name, nameof(Reset))}] Handover Reset");

      InitializeHandover();
      foreach (var t in MainViewModel.Odometers)
      {
        t.Init(0);
      }
      // This is an all-zero array with one entry per odometer. It is written on a background task
      // because SetHidAttenuations blocks until MainViewModel's attenuation event is free.
      double[] attenuations = new double[MainViewModel.Odometers.Count];

      Task.Run(() => { SetHidAttenuations(attenuations); });
    }

    private void InitializeHandover()
    {
      // The latest session was broken - has to stop task
      _taskCancellation.Cancel();

      CurrentRunNumber = 0;
      IsHandoverRunning = false;
      IsHandoverPaused = false;
      IsStopPressed = false;
      // The defaults are a 50 ms dwell time and a single run.
      DwellTime = 50;
      NumberOfRuns = 1;
      RunContinuously = false;
    }

    private void PauseHandover(object obj)
    {
      Log.Debug($"[{MethodName(GetType().Name, nameof(PauseHandover))}] Handover Paused");

      IsHandoverPaused = true;
    }

    private void ContinueHandover(object obj)
    {
      Log.Debug($"[{MethodName(GetType().Name, nameof(ContinueHandover))}] Handover Continued");

      IsHandoverPaused = false;
      _pauseBetweenRuns.Set();
    }

    private void StopHandover(object obj)
    {
      Log.Debug($"[{MethodName(GetType().Name, nameof(StopHandover))}] Handover Stopped");

      IsStopPressed = true;
      IsHandoverRunning = false;

      _taskCancellation.Cancel();
      _pauseBetweenRuns.Set();
    }

    private void RunHandover(object obj)
    {
      Log.Debug($"[{MethodName(GetType().Name, nameof(RunHandover))}] Handover Started => " +
                $"Dwell Time: {DwellTime} ms | Run continuously: {RunContinuously} | Number of Runs: {NumberOfRuns}");

      IsHandoverRunning = true;
      CurrentRunNumber = 0;
      foreach (var ch in MainViewModel.Odometers)
      {
        // Go to start position if stop running
        if (IsStopPressed)
        {
          // After a stop, only channels whose AttenuationInput equals MaxAttenuation go back to
          // their start value. The others continue from where they stopped.
          if (ch.AttenuationInput == ch.MaxAttenuation)
          {
            ch.Attenuation = ch.StartValue;
          }
        }
        else // Go to start position
        {
          ch.Attenuation = ch.StartValue;
        }

        // Each channel's run counter is reset because MakeSingleRun compares it against this view
        // model's CurrentRunNumber.
        ch.IsBackwardDirection = false;
        ch.CurrentRunNumber = 0;

        Log.Debug($"[{MethodName(GetType().Name, nameof(RunHandover))}] " +
                  $"Channel {ch.Channel:D2} => Start: {ch.StartValue:F2} | Stop: {ch.StopValue:F2} | Step: {ch.StepValue}");
      }

      // Cancel previous task and init a new one
      _taskCancellation.Cancel();
      _taskCancellation = new CancellationTokenSource();

      // The token is taken now, so a RunHandover that replaces the source before this task starts
      // cannot hand it the newer token.
      var cancellationToken = _taskCancellation.Token;
      Task.Run(() => { RunRepeatedly(cancellationToken); });
      // The poller loops while IsHandoverRunning is true, so it ends when the runs finish or Stop
      // is pressed.
      Task.Run(() => UpdateGui());
    }

    private void UpdateGui()
    {
      using (AutoResetEvent autoResetEvent = new AutoResetEvent(false))
      {
        while (IsHandoverRunning)
        {
          // While paused, the poll interval is 500 ms; otherwise it is DwellTime with a floor of
          // 50 ms. For example, a DwellTime of 20 gives 50, and a DwellTime of 200 gives 200.
          int interval = IsHandoverPaused ? 500 : (DwellTime < 50 ? 50 : DwellTime);
          autoResetEvent.WaitOne(interval);
          UpdateHandoverAttenuations();
        }
      }
    }

    // Usefull for incoming reset command to detected correct values
    public void UpdateHandoverAttenuations()
    {
      foreach (var channel in MainViewModel.Odometers)
      {
        channel.HandoverAttenuation = channel.AttenuationInput;
      }
    }
    private void RunRepeatedly(CancellationToken cancellationToken)
    {
      var taskStart = DateTime.Now;

      while ((RunContinuously || CurrentRunNumber < NumberOfRuns) && !cancellationToken.IsCancellationRequested)
      {
        // The counter is raised before the run, so every channel still at the previous count is
        // unfinished. In run 1, the channels at 0 keep stepping until ChangeSingleChannel raises
        // them to 1.
        CurrentRunNumber++;

        Log.Debug($"[{MethodName(GetType().Name, nameof(RunRepeatedly))}] Handover Run: {CurrentRunNumber} started");
        MakeSingleRun(true, cancellationToken);
        Log.Debug($"[{MethodName(GetType().Name, nameof(RunRepeatedly))}] Handover Run: {CurrentRunNumber} completed");
      }

      // Cleared here too, so natural completion and cancellation leave the buttons in the same
      // state as a stop; a cancelled task leaves them to a run that has started since.
      if (!cancellationToken.IsCancellationRequested || !IsHandoverRunning)
      {
        IsHandoverRunning = false;
        IsHandoverPaused = false;
      }

      Log.Debug($"[{MethodName(GetType().Name, nameof(RunRepeatedly))}] Handover Finished => " +
                $"Total runs: {CurrentRunNumber} | Total time: {WorkTime(taskStart)} ms");
    }

    private void MakeSingleRun(bool directionForward, CancellationToken cancellationToken)
    {
      int activeChannelsCount;
      // This loop keeps stepping while any active channel has a run count below the current run,
      // and stops early on cancellation.
      while ((activeChannelsCount =
              MainViewModel.Odometers.Count(c => c.IsActive && c.CurrentRunNumber < CurrentRunNumber)) > 0
             && !cancellationToken.IsCancellationRequested)
      {
        Log.Verbose($"[{MethodName(GetType().Name, nameof(MakeSingleRun))}] " +
                    $"Handover Step Started => Active channels: {activeChannelsCount}");

        // When RunContinuously is false, MakeSingleStep also skips channels that have already
        // completed NumberOfRuns runs.
        MakeAutomaticSingleStep(directionForward, RunContinuously);
      }
    }

    private void MakeManualSingleStep(bool directionForward)
    {
      Task.Run(() =>
      {
        // The first step waits 500 ms. Later steps wait 100 ms and repeat while
        // IsManualHandoverPressed stays true. Setting the shared event ends a wait early.
        int interval = 500;
        do
        {
          var taskStart = DateTime.Now;
          MakeSingleStep(directionForward, true);
          UpdateHandoverAttenuations();

          Log.Verbose($"[{MethodName(GetType().Name, nameof(MakeManualSingleStep))}] " +
                       $"Manual Handover Step Completed => Spent time: {WorkTime(taskStart)} ms, " +
                       $"Task #{Task.CurrentId} on Thread #{Thread.CurrentThread.ManagedThreadId}");


          // Manual step pause to allow RS232 data request
          _pauseBetweenRuns.WaitOne(interval);

          interval = 100;
        }
        while (IsManualHandoverPressed);
      });
    }

    private void SetHidAttenuations(double[] attenuations)
    {
      try
      {
        // Wait for current attenuations change completion
        MainViewModel._waitGetAttenuationsCompleted.WaitOne();                   
        Hid.SetAttenuations(attenuations);
        // The event is set on both the success path and the exception path. Otherwise an exception
        // would leave it unset and every later writer would block.
        MainViewModel._waitGetAttenuationsCompleted.Set();
      }
      catch (Exception ex)
      {
        MainViewModel._waitGetAttenuationsCompleted.Set();
        Log.Error($"[{MethodName(GetType().Name, nameof(SetHidAttenuations))}] [Handover Tab] Error saving values to device");
        Log.Error($"[{MethodName(GetType().Name, nameof(SetHidAttenuations))}] Exception: {ex.Message}, inner exception: {ex.InnerException?.Message}");
      }
    }

    private void MakeSingleStep(bool directionForward, bool runContinuously = true)
    {
      // With runContinuously false, only active channels that have done fewer runs than
      // NumberOfRuns are moved.
      var activeChannels = runContinuously
        ? MainViewModel.Odometers.Where(c => c.IsActive).ToList()
        : MainViewModel.Odometers.Where(c => c.IsActive && c.CurrentRunNumber < NumberOfRuns).ToList();

      for (int i = 0; i < activeChannels.Count; i++)
      {
        var ch = activeChannels[i];
        ChangeSingleChannel(ch, directionForward);
        Log.Verbose($"[{MethodName(GetType().Name, nameof(MakeSingleStep))}] " +
                  $"Handover change single channel => Channel {ch.Channel}, Attenuation: {ch.AttenuationInput}");
      }

      // Every odometer's value, inactive ones included, is sent in collection order as one array.
      double[] attenuations = MainViewModel.Odometers.Select(o => o.AttenuationInput).ToArray();
      DateTime taskStart = DateTime.Now;
      SetHidAttenuations(attenuations);
      Log.Verbose($"[{MethodName(GetType().Name, nameof(MakeSingleStep))}] " +
                  $"Calling Hid.SetAttenuations - Writing attenuations for single step to HID: => {WorkTime(taskStart)} ms");
    }

    private void MakeAutomaticSingleStep(bool directionForward, bool runContinuously)
    {
      if (IsHandoverPaused)
      {
        // This wait blocks the worker until Continue or Stop sets the event.
        _pauseBetweenRuns.WaitOne();
      }

      // After Stop has cleared IsHandoverRunning, the method returns without taking a step.
      if (!IsHandoverRunning)
      {
        return;
      }

      var taskStart = DateTime.Now;

      MakeSingleStep(directionForward, runContinuously);

      int workTime = WorkTime(taskStart);
      // The dwell wait covers only the time the step did not use. For example, with a DwellTime of
      // 100 and a step that took 30 ms, it waits 70 ms. If the step took longer than DwellTime, it
      // does not wait.
      int sleepTime = DwellTime - workTime;

      if (sleepTime > 0 && !IsHandoverPaused)
      {
        _pauseBetweenRuns.WaitOne(sleepTime);
      }

      Log.Verbose($"[{MethodName(GetType().Name, nameof(MakeAutomaticSingleStep))}] Handover Step Completed => " +
                  $"Required dwell time: {DwellTime} ms, Spent work time: {workTime} ms => Time to hold: {sleepTime} ms");
    }

    private static void ChangeSingleChannel(Odometer channel, bool directionForward)
    {
      // The base direction is inverted for channels with swapped start and stop, and inverted
      // again while the channel is moving backward.
      bool localDirectionForward = channel.IsStartAndStopSwaped ? !directionForward : directionForward;
      if (channel.IsBackwardDirection)
      {
        localDirectionForward = !localDirectionForward;
      }

      var nextVal = localDirectionForward ? channel.AttenuationInput + channel.StepValue : channel.AttenuationInput - channel.StepValue;
      // The channel turns around and counts a finished run when the next value reaches a limit or
      // comes within one step of it. For example, with Min 0, Max 30 and Step 4 moving forward
      // from 24, the next value is 28. Since 30 − 28 = 2 is less than 4, the channel turns, and 28
      // is still applied.
      if (nextVal <= channel.Minimum || nextVal >= channel.Maximum 
        || (channel.Maximum - nextVal < channel.StepValue) || (nextVal - channel.Minimum < channel.StepValue))
      {
        channel.IsBackwardDirection = !channel.IsBackwardDirection;
        channel.CurrentRunNumber++;
      }

      // Values beyond a limit are clamped, so the applied attenuation stays within Minimum and
      // Maximum.
      if (nextVal < channel.Minimum)
      {
        nextVal = channel.Minimum;
      }
      else if (nextVal > channel.Maximum)
      {
        nextVal = channel.Maximum;
      }

      channel.Attenuation = nextVal;
    }

    private static int WorkTime(DateTime startTime)
    {
      // The elapsed time is truncated to whole milliseconds.
      return (int)(DateTime.Now - startTime).TotalMilliseconds;
    }
  }
}
