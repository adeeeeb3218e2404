/*
 * Tracks whether a set of settings is Changed or Saved, which side it belongs to (PC or SLM), and
 * the file name and file list attached to it. Subscribers to StateChanged hear only about saves.
 */
using System;

namespace BrireTo.SelmeVex.G4.Core
{
    public class PropertyState
    {
        public enum ManagerType { PC = 0, SLM = 1 }
        public enum State { Changed = 0, Saved = 1 }

        private State _currentState;
    
        public event Action<PropertyState> StateChanged;

        public State CurrentState
        {
            get
            {
                return _currentState;
            }
            set
            {
                _currentState = value;
                // StateChanged fires on every assignment of Saved, even when the state was already
                // Saved. Assigning Changed raises nothing.
                if (_currentState == State.Saved)
                {
                    // The handler is copied to a local first, so a subscriber removed between the
                    // null check and the call cannot cause a NullReferenceException.
                    var handler = StateChanged;
                    if (handler != null)
                        handler(this);
                }
            }
        }

        public ManagerType Manager { get; set; }

        public string FileName { get; set; }

        public string[] FileList { get; set; }

        public PropertyState()
        {
            // This assignment goes through the setter, but no handler can be attached yet inside
            // the constructor, so nothing is notified.
            CurrentState = State.Saved;
        }
    }
}
