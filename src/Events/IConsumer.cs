namespace Cysano.Events;

/// <summary>
/// 事件消费者
/// </summary>
/// <typeparam name="T">事件类型</typeparam>
public interface IConsumer<T>
{
    /// <summary>排序，升序执行</summary>
    Int32 Sort { get; }

    /// <summary>处理事件</summary>
    Task HandleEventAsync(T eventMessage);
}
