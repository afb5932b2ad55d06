using System;
using System.Collections.Generic;
using System.Linq;

namespace Solid.Common.Logging
{
    /// <summary>
    /// A console progress made of weighted steps: each message is stamped with the current step, its own progress
    /// ("stepProgress") and the overall progress across all steps.
    /// </summary>
    public class UnifiedProgress : UniqueConsoleProgress<LogMessage>
    {
        public class ProgressStep
        {
            public string Name { get; init; }
            public double Weight { get; init; }
            public DateTime StartTime { get; set; }
            public OrderedDictionary<string, object> StopInfo { get; } = new OrderedDictionary<string, object>();
        }

        private readonly List<ProgressStep> steps = new List<ProgressStep>();

        public ProgressStep CurrentStep { get; private set; }

        public UnifiedProgress(Action<object, LogMessage> handler) : base(handler)
        {
        }

        public void AddStep(string name, double weight)
        {
            // Names are not checked for duplicates; HasStep and SetStep always resolve to the
            // first step added with that name.
            steps.Add(new ProgressStep { Name = name, Weight = weight });
        }

        public bool HasStep(string name)
        {
            return steps.Any(s => s.Name == name);
        }

        /// <summary>
        /// An unknown name throws before the current step is closed, so a failed call leaves state
        /// unchanged.
        /// </summary>
        public void SetStep(string name)
        {
            var step = steps.FirstOrDefault(s => s.Name == name) ?? throw new ArgumentException("Unknown step", nameof(name));
            CloseStep();
            CurrentStep = step;
            step.StartTime = DateTime.UtcNow;
            ((IProgress<LogMessage>)this).Report(new LogMessage(LogMessageType.Progress, new Dictionary<string, object> { { "progress", 0.0 } }));
        }

        /// <summary>
        /// Writes "Steps" into the caller's dictionary, mapping every step, entered or not, to its
        /// StopInfo.
        /// </summary>
        public void StepsComplete(IDictionary<string, object> stopInfo)
        {
            CloseStep();
            CurrentStep = null;
            var info = new OrderedDictionary<string, object>();
            foreach (var step in steps)
                info[step.Name] = step.StopInfo;
            stopInfo["Steps"] = info;
        }

        private void CloseStep()
        {
            // ElapsedTime is written only once, so re-entering a step keeps its first duration.
            if (CurrentStep != null && !CurrentStep.StopInfo.ContainsKey("ElapsedTime"))
                CurrentStep.StopInfo["ElapsedTime"] = (DateTime.UtcNow - CurrentStep.StartTime).TotalSeconds;
        }

        protected override void OnReport(LogMessage value)
        {
            var step = CurrentStep;
            if (step != null)
            {
                value.Step = step.Name;
                if (value.Progress.HasValue)
                {
                    // Earlier steps count as done by weight. With A=1, B=3 and B at 0.5, the
                    // result is (1 + 3 × 0.5) / 4 = 0.625 and stepProgress is 0.5. A zero total
                    // leaves the value as is.
                    double total = steps.Sum(s => s.Weight);
                    double done = steps.TakeWhile(s => s != step).Sum(s => s.Weight);
                    value.Info["stepProgress"] = value.Progress.Value;
                    value.Progress = total > 0 ? (done + step.Weight * value.Progress.Value) / total : value.Progress.Value;
                }
            }
            base.OnReport(value);
        }
    }
}
