namespace HighSeatPlus.Example;

public static class MeshJob
{
    public static void Run()
    {
    }
}
