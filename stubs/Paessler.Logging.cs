// Stand-in for Paessler's logger (no registry serves it): Debug writes to standard error.
namespace Paessler.Logging;

public class Logger
{
    public void Debug(string message) => Console.Error.WriteLine(message);
}
