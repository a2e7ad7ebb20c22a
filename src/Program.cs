namespace vallavia
{
    class Program
    {
        static void Main(string[] args)
        {
            CommandLine commandLine = CommandLine.GetInstance(args);
            if (commandLine.ReadParameters())
            {
                commandLine.Run(Properties.Settings.Default.serverUrl);
            }
        }
    }
}
