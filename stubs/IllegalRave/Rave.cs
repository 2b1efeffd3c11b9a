// Stand-in for the "Illegal Rave" mod (assembly IllegalRave): its DJ bookings and whether a rave is running.
public static partial class RaveConfig
{
    public static bool DJLudapimpBooked;
    public static bool DJDanBooked;
    public static bool DJGirlBooked;
    public static bool DJCutChemistBooked;
}

public static partial class RaveEventManager
{
    private static bool _raveActive;

    public static bool IsRaveActive => _raveActive;

    public static void StartRave() { _raveActive = true; }

    public static void EndRave() { _raveActive = false; }
}
