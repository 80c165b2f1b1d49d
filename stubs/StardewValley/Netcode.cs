// Stand-in for Stardew Valley 1.6's Netcode: fields that report whether they still wait for replication.
namespace Netcode;

public interface INetSerializable {
    bool NeedsTick { get; }
    bool ChildNeedsTick { get; }
}

public interface INetObject<T> where T : INetSerializable {
    T NetFields { get; }
}

public class NetFields : INetSerializable {
    public bool NeedsTick { get; set; }
    public bool ChildNeedsTick { get; set; }
}

public class NetField<T> : NetFields {
    public NetField(T value = default!) => Value = value;
    public T Value { get; set; }
}
