// Stand-in of the online server list and the mod's download site (the real services can't be had here).

namespace WebServices;

public static class Program
{
    public static void Main(string[] args)
    {
        WebServicesApp.Build(args).Run();
    }
}
