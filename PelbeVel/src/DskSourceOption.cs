/*
 * One entry of a source list that a settings combo box shows: the device's source id and its name.
 */
namespace PelbeVel;

public sealed class DskSourceOption
{
    public DskSourceOption(int id, string name)
    {
        Id = id;
        Name = name;
    }

    public int Id { get; }
    public string Name { get; }

    public override string ToString() => Name;
}
