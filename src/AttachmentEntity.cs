/// <summary>
/// Describes one attachment, either a file or a view, and builds it from those entities through two
/// factory methods. GetAttachmentFromFile copies the id, name and thumbnail path, sets type to
/// "FILE", marks the attachment as not embedded, and takes the first entry of the file's thumbnail
/// URL list, or null when that list is null. GetAttachmentFromView copies the view's id, name,
/// thumbnail path and URL, sets type to "VIEW" and takes the embedded flag from its caller.
/// </summary>
public class AttachmentEntity : IConnectEntity 
{	
	public const string NAME_TAG = "name";	
	public const string TYPE_TAG = "type"; //file or view	
	public const string EMBEDDED_TAG = "embedded";	
	public const string MODIFIEDON_TAG = "modifiedOn";	
	public const string MODIFIEDBY_TAG = "modifiedBy";	
	public const string THUMBNAIL_TAG = "thumbnailUrl";
	
	public string name;	
	public string type;	
	public bool isEmbedded;
	public string modifiedOndate;	
	public UserEntity modifiedByUser;	
	public string thumbnailUrl;
	public string thumbNailPath;
	
	public static AttachmentEntity GetAttachmentFromFile(FileEntity fileEntity)
	{
		AttachmentEntity attachmentEntity = new AttachmentEntity();
		attachmentEntity.id = fileEntity.id;
		attachmentEntity.name = fileEntity.name;
		attachmentEntity.type = "FILE";
		attachmentEntity.isEmbedded = false;
		attachmentEntity.thumbNailPath = fileEntity.thumbNailPath;
		attachmentEntity.thumbnailUrl = fileEntity.thumbNailURLs == null ? null : fileEntity.thumbNailURLs[0];
		return attachmentEntity;
	}
	
	public static AttachmentEntity GetAttachmentFromView(ViewEntity viewEntity, bool isEmbeddedView)
	{
		AttachmentEntity attachmentEntity = new AttachmentEntity();
		attachmentEntity.id = viewEntity.id;
		attachmentEntity.name = viewEntity.name;
		attachmentEntity.type = "VIEW";
		attachmentEntity.isEmbedded = isEmbeddedView;
		attachmentEntity.thumbNailPath = viewEntity.thumbFilePath;
		attachmentEntity.thumbnailUrl = viewEntity.thumbURL;
		return attachmentEntity;
	}
}
