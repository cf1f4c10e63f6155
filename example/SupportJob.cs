namespace HighSeatPlus.Example;

public static class SupportJob
{
    public static void Run()
    {
    }
}
