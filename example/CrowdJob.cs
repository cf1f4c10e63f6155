namespace HighSeatPlus.Example;

public static class CrowdJob
{
    public static void Run()
    {
    }
}
