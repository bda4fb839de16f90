// Stand-in for Visual Studio: a plain MSBuild event source (IEventSource), in place of the build the
// IDE runs. Raise(e) delivers a build started/finished, message, warning or error event to the event
// of its own kind, the ones the build logger listens to.
using Microsoft.Build.Framework;

namespace Stubs.VisualStudio {
    public sealed class StubEventSource : IEventSource {
        public event BuildMessageEventHandler MessageRaised;
        public event BuildErrorEventHandler ErrorRaised;
        public event BuildWarningEventHandler WarningRaised;
        public event BuildStartedEventHandler BuildStarted;
        public event BuildFinishedEventHandler BuildFinished;
        public event ProjectStartedEventHandler ProjectStarted;
        public event ProjectFinishedEventHandler ProjectFinished;
        public event TargetStartedEventHandler TargetStarted;
        public event TargetFinishedEventHandler TargetFinished;
        public event TaskStartedEventHandler TaskStarted;
        public event TaskFinishedEventHandler TaskFinished;
        public event CustomBuildEventHandler CustomEventRaised;
        public event BuildStatusEventHandler StatusEventRaised;
        public event AnyEventHandler AnyEventRaised;

        public void Raise(BuildEventArgs e) {
            switch (e) {
                case BuildMessageEventArgs m: MessageRaised?.Invoke(this, m); break;
                case BuildErrorEventArgs m: ErrorRaised?.Invoke(this, m); break;
                case BuildWarningEventArgs m: WarningRaised?.Invoke(this, m); break;
                case BuildStartedEventArgs m: BuildStarted?.Invoke(this, m); break;
                case BuildFinishedEventArgs m: BuildFinished?.Invoke(this, m); break;
            }
        }
    }
}
