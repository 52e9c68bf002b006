using System;

namespace VelbeNo {
    // Served by the first instance under ipc://<Program.remoting_channel_name>/EnqueueFile; a second
    // start hands its arguments here.
    public class EnqueueFileService : MarshalByRefObject, IEnqueueFile {
        public void enqueueFile(string filepath) {
            Program.appContext.loadFile(filepath);
        }
    }
}
