// Plain stand-in for the framework's URL-record entity (DH.Entity.UrlRecord), which no registry serves; nothing here reads its fields.
namespace DH.Entity;

/// <summary>网址记录</summary>
public class UrlRecord
{
}
