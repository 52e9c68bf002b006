using System;

namespace VelbeNo {
    public class QueuedFile {
        public enum State {
            Queued = 1,
            Uploading = 2,
            Analyzing = 3,
            Failed = 4, // system error from upload server
            Finished = 6 // pdf created, pdf url available
        }

        public QueuedFile(string filepath, State state, string token) {
            CurrentState = state;
            FilePath = filepath;
            _Name = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Url = null;
            IsChecked = true;
            
            // could be different state (e.g. queued, failed, analyzing), therefore only set deduplicated afterwards
            paper = null;
            envelope = null;
            forced_att = null;
            set_identifier = null;
            set_element_count = 0;
            this.token = token;
        }

        private string _Name;

        public override string ToString() {
            return _Name;
        }

        public string ToLogString() {
            return string.Format("{0} {1} {2} {3}", _Name, CurrentStateText, Url, FilePath);
        }

        public string token { get; set; }
        public string Url { get; set; }
        public string FilePath { get; set; }
        public State CurrentState { get; set; }
        public bool IsChecked { get; set; }
        public string forced_att { get; set; }
        public string paper { get; set; }
        public string envelope { get; set; }

        public string set_identifier { get; set; }
        // number of elements in the set. Helps checking if the file has been
        // printed completely, which is used to move set files to a separate directory.
        public int set_element_count { get; set; }

        public string CurrentStateText {
            get {
                switch (CurrentState) {
                    case State.Queued:
                        return "Warten auf upload";
                    case State.Uploading:
                        return "Wird hochgeladen";
                    case State.Analyzing:
                        return "Wird am Server analysiert";
                    case State.Failed:
                        return "Upload fehlgeschlagen";
                    case State.Finished:
                        return "fertig";
                    default:
                        return "????";
                }
            }
        }
        public string Name {
            get => _Name;
        }
    }
}
