/// <summary>
/// Pairs a plate with a model; ToString shows "Model - Plate", or only the plate when the model is
/// blank.
/// </summary>
internal class CustomerMachineChoice
{
    public string Plate;
    public string Model;

    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(Model) ? Plate : Model + " - " + Plate;
    }
}
