namespace SoldeLix.Models;

// Nothing reads a member of the note's properties or topics yet; they hold the JSON's place.
public sealed class V2Properties
{
}

public sealed class V2Topic
{
}
