namespace MyXamlCF.Extensions
{
	/// <summary>
	/// The source an XmlDataValue names. Nothing in this library reads its members.
	/// </summary>
	public class XmlDataSource
	{
	}
}
