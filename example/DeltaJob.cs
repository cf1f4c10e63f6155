namespace HighSeatPlus.Example;

public static class DeltaJob
{
    public static void Run()
    {
    }
}
