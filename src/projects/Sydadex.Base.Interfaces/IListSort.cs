namespace Sydadex.Base.Interfaces
{
	/// <summary>A list sort: its ToString() gives the text of an ORDER BY clause.</summary>
	public interface IListSort
	{
	}
}
