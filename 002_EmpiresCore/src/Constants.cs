namespace Empires.Core
{
	// Dictates which and how lenient diplomatic actions can be performed by a civ
	public enum DiplomaticLevel
	{
		Friendly,
		Pleased,
		Neutral,
		Wary,
		Angry
	}

	/// <summary>
	/// How map edges wrap: none, one axis, or both.
	/// </summary>
	public enum MapType
	{
		Flat,
		Cylindrical,
		Toroidal
	}

	/// <summary>
	/// Movement domains a unit or tile allows, with None meaning none of them.
	/// </summary>
	public enum Travelable
	{
		None,
		Land,
		Air,
		Sea,
		Both // land and sea
	}

	public enum WorkingFocus
	{
		Production,
		Population,
		Commerce,
		Happiness,
		Culture,
		Research
	}
}
