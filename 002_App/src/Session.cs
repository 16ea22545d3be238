/// <summary>
/// Holds process-wide static session state; Admin() switches to a non-operator session, taking
/// Username from Preferences and blanking OperatorName and Plate.
/// </summary>
internal static class Session
{
    public static bool IsOperator;
    public static string Username = "";
    public static string OperatorName = "";
    public static string Plate = "";
    public static void Admin()
    {
        IsOperator = false;
        Username = Preferences.Username;
        OperatorName = Plate = "";
    }
}
