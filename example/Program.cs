namespace Hex1b;

// Reads an application's output from standard input and prints its mouse input modes, one line a frame.
internal static class Program
{
    private static int Main()
    {
        var mouse = new ConsoleMouseModeState();
        using var scheduler = new FrameScheduler(TimeSpan.FromMilliseconds(16), TimeProvider.System);
        using var input = Console.OpenStandardInput();
        var buffer = new byte[4096];
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            if (mouse.Observe(buffer.AsSpan(0, read))) scheduler.RequestFrame();
            if (scheduler.TryBeginFrame()) Draw(mouse);
        }
        if (scheduler.TryBeginFrame(bypassPacing: true)) Draw(mouse);
        return 0;
    }

    private static void Draw(ConsoleMouseModeState mouse) =>
        Console.WriteLine(mouse.InputModes(Console.WindowWidth, Console.WindowHeight));
}
