/*
 * Pairs a service provider with the name of the service to call.
 */
namespace talnoza.winShellAPI
{
    public interface IServicePoint
    {
        talnoza.Services.IServices ServiceProvider { get; set; }
        string ServiceName { get; set; }
    }
}
