/*
 * Represents one named state whose behavior comes entirely from subscribed handlers: entering
 * notifies them of the previous state, and input asks them for the next state.
 */
namespace FlashLoaderGui {
    public class State {
        public delegate void EnterHandler(State ancestor, State current);
        public delegate State InputHandler(State current, object input);

        public event EnterHandler EnterEvent;
        public event InputHandler InputEvent;

        public string Name;

        public State(string name) {
            this.Name = name;
        }

        public State() {
            this.Name = "";
        }

        public void Enter(State ancestor) {
            if (EnterEvent != null)
                EnterEvent(ancestor, this);
        }

        /// <summary>
        /// Returns null when nothing is subscribed; with several subscribers, each runs but only
        /// the last one's returned state is kept.
        /// </summary>
        public State Input(State current, object input) {
            if (InputEvent != null)
                return InputEvent(current, input);
            return null;
        }
    }
}
