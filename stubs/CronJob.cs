// Plain stand-in for the framework's job entity (DH.Entity.CronJob), which no registry serves; nothing here reads its fields.
namespace DH.Entity;

/// <summary>定时作业</summary>
public class CronJob
{
}
