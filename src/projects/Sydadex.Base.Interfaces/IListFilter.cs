namespace Sydadex.Base.Interfaces
{
	/// <summary>A list filter: its ToString() gives the text of a WHERE clause.</summary>
	public interface IListFilter
	{
	}
}
