namespace OpenSketch.Sw.Core
{
    // What a command may do beyond its result: send a file to the server, or fetch one that came with it.
    public interface ICommandIO
    {
        string CommandId { get; }
        void Upload(string name, byte[] data);
        byte[] Download(string blobName);
    }
}
