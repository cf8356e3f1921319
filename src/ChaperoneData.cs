/// <summary>
/// The play area's data, held by ViveData.
/// </summary>
public class ChaperoneData
{
}
