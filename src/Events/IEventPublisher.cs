namespace Cysano.Events;

/// <summary>
/// 事件发布者
/// </summary>
public interface IEventPublisher
{
    /// <summary>发布事件</summary>
    Task PublishAsync<TEvent>(TEvent @event);

    /// <summary>发布事件</summary>
    void Publish<TEvent>(TEvent @event);
}
