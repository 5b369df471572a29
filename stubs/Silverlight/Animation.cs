// Stand-in for the Silverlight runtime: storyboards end on the plug-in's frame clock and then
// hold each animation's To value; nothing is interpolated.
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Interop;

namespace System.Windows.Media.Animation
{
    public class TimelineCollection : Collection<Timeline> { }

    public abstract class Timeline : DependencyObject
    {
        public TimeSpan? BeginTime { get; set; } = TimeSpan.Zero;
        public TimeSpan? Duration { get; set; }
        public event EventHandler Completed;

        internal DependencyObject Target { get; set; }
        internal string TargetName { get; set; }
        internal PropertyPath TargetProperty { get; set; }

        /// <summary>An animation without a Duration runs one second.</summary>
        internal virtual TimeSpan Length => this.Duration ?? TimeSpan.FromSeconds(1);

        internal void RaiseCompleted() => this.Completed?.Invoke(this, EventArgs.Empty);
    }

    public sealed class Storyboard : Timeline
    {
        public TimelineCollection Children { get; } = new TimelineCollection();

        internal TimeSpan EndTime { get; private set; }

        internal override TimeSpan Length => this.Duration
            ?? this.Children.Select(c => (c.BeginTime ?? TimeSpan.Zero) + c.Length).DefaultIfEmpty(TimeSpan.Zero).Max();

        /// <summary>Starts (or restarts) the storyboard at the plug-in's current time.</summary>
        public void Begin()
        {
            this.EndTime = Plugin.Now + (this.BeginTime ?? TimeSpan.Zero) + this.Length;
            Plugin.Running.Remove(this);
            Plugin.Running.Add(this);
        }

        internal void Complete()
        {
            foreach (var animation in this.Children.OfType<DoubleAnimation>())
            {
                animation.Apply();
            }
            this.RaiseCompleted();
        }

        public static void SetTarget(Timeline timeline, DependencyObject target) => timeline.Target = target;
        public static void SetTargetName(Timeline timeline, string name) => timeline.TargetName = name;
        public static void SetTargetProperty(Timeline timeline, PropertyPath path) => timeline.TargetProperty = path;
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }

        /// <summary>Sets To on the target's property, named by a path such as "(UIElement.Opacity)".</summary>
        internal void Apply()
        {
            if (this.To == null || this.Target == null || this.TargetProperty == null) return;
            string name = this.TargetProperty.Path.Trim('(', ')');
            name = name.Substring(name.LastIndexOf('.') + 1);
            this.Target.GetType().GetProperty(name).SetValue(this.Target, this.To.Value);
        }
    }
}
