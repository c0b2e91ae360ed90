// Stand-in for the programmer host's logger: writes each message to standard output.
namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string message)
        {
            Console.WriteLine(message);
        }

        public void Info(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}
