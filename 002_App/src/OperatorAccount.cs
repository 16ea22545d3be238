/// <summary>
/// Plain data record of an operator's username, name, plate, salt, hash and active flag.
/// </summary>
internal class OperatorAccount
{
    public string Username, Name, Plate, Salt, Hash;
    public bool Active;
}
