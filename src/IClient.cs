namespace Roundabout
{
    /// <summary>
    /// What a receiver knows of a client: enough to tell who sent something and to answer it
    /// </summary>
    public interface IClient
    {
        int Id { get; }
        int UniqueId { get; }
        string IP { get; }
        string MAC { get; }
        string UserName { get; }
        string ComputerName { get; }
        string CustomInfo { get; }
    }
}
