namespace VelbeNo {
    interface IEnqueueFile {
        void enqueueFile(string filepath);
    }
}
