namespace UniversalNetFrame451.IO
{
    /// <summary>
    /// Base of every stage: Send forwards to NextSender, Receive to PrevReceiver, and connect
    /// events to PrevConnector. A missing neighbour makes Send and Receive return false.
    /// </summary>
    public abstract class BaseFilter : IFilter
    {
        public IConnect PrevConnector { get; set; }

        public IReceiver PrevReceiver { get; set; }

        public ISender NextSender { get; set; }

        public virtual bool Send(Data data)
        {
            if (NextSender == null)
            {
                return false;
            }

            return NextSender.Send(data);
        }

        public virtual bool Receive(Data data)
        {
            if (PrevReceiver == null)
            {
                return false;
            }

            return PrevReceiver.Receive(data);
        }

        public virtual void Connected(Connection connection)
        {
            PrevConnector?.Connected(connection);
        }

        public virtual void Disconnected(Connection connection)
        {
            PrevConnector?.Disconnected(connection);
        }
    }
}
