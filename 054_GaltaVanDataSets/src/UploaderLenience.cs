/*
 * Two-member choice between ignoring and throwing in the uploader case.
 */
namespace GaltaVan.DataSets
{
	public enum UploaderLenience
	{
		IgnoreIfUploader = 0,
		ThrowIfUploader = 1,
	}
}
