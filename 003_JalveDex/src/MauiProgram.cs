namespace JalveDex;

public static class MauiProgram
{
    public static IServiceProvider Services { get; private set; }
}
