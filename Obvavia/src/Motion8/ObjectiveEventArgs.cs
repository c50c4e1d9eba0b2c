/*
 * Carries an objective and a filter, each with its state, as event data. All four properties are
 * set by the constructor and stay settable afterwards.
 */
using System;

#nullable disable
namespace Obvavia.Motion8
{
    public class ObjectiveEventArgs : EventArgs
    {
        public ObjectiveEventArgs(
          Objective objective,
          ObjectiveState objectiveState,
          Filter filter,
          FilterState filterState)
        {
            Objective = objective;
            ObjectiveState = objectiveState;
            Filter = filter;
            FilterState = filterState;
        }

        public Objective Objective { get; set; }

        public ObjectiveState ObjectiveState { get; set; }

        public Filter Filter { get; set; }

        public FilterState FilterState { get; set; }
    }
}
