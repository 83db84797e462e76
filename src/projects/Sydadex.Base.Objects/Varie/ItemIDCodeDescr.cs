/*
 * One row cut down to ID, code and description, with caller-chosen ID and code types.
 */
namespace Sydadex.Base.Objects.Varie
{
	public class ItemIDCodeDescr<IDType, CodeType>
	{
		public IDType ID { get; set; }
		public CodeType Codice { get; set; }
		public string Descrizione { get; set; }
	}
}
