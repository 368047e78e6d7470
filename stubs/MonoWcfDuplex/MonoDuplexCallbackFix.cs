// Stand-in for what .NET Framework's WCF does itself and Mono 6.8's lacks: replies to service-side duplex callbacks and one callback proxy per session (wired by the relay's App.config).
// Server-side workaround for Mono's missing reply correlation on service-side duplex callback channels.
// Mono 6.8: DuplexServiceRuntimeChannel -> ClientRuntimeChannel.RequestCorrelated() does
//   channel.Send(request); return ((IDuplexChannel)channel).Receive(timeout);
// on the raw session channel, while ChannelDispatcher's ListenerLoopManager is concurrently blocked in
// TryReceive on the same channel, so the callback reply is taken by the dispatcher (-> "DispatchOperation '*'
// requires Invoker") and the callback proxy reads the next client request instead.
// This binding element wraps the service-side IDuplexSessionChannel: one pump thread reads the inner channel;
// messages whose RelatesTo matches an outstanding callback request go to the waiting caller's Receive(),
// everything else goes to the dispatcher's TryReceive().
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Demux
{
  public class CallbackReplyDemuxBindingElement : BindingElement
  {
    public CallbackReplyDemuxBindingElement() { }
    public override BindingElement Clone() { return new CallbackReplyDemuxBindingElement(); }
    public override T GetProperty<T>(BindingContext context) { return context.GetInnerProperty<T>(); }

    public override bool CanBuildChannelFactory<TChannel>(BindingContext context) { return context.CanBuildInnerChannelFactory<TChannel>(); }
    public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context) { return context.BuildInnerChannelFactory<TChannel>(); }

    public override bool CanBuildChannelListener<TChannel>(BindingContext context) { return context.CanBuildInnerChannelListener<TChannel>(); }
    public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
    {
      if (typeof(TChannel) != typeof(IDuplexSessionChannel))
        return context.BuildInnerChannelListener<TChannel>();
      return (IChannelListener<TChannel>)(object)new DemuxListener(context);
    }
  }

  class DemuxListener : ChannelListenerBase<IDuplexSessionChannel>
  {
    readonly IChannelListener<IDuplexSessionChannel> inner;
    public DemuxListener(BindingContext context) : base(context.Binding)
    {
      inner = context.BuildInnerChannelListener<IDuplexSessionChannel>();
    }
    IDuplexSessionChannel Wrap(IDuplexSessionChannel ch) { return ch == null ? null : new DemuxChannel(this, ch); }
    public override Uri Uri { get { return inner.Uri; } }
    public override T GetProperty<T>() { return inner.GetProperty<T>() ?? base.GetProperty<T>(); }
    protected override void OnOpen(TimeSpan timeout) { inner.Open(timeout); }
    protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return inner.BeginOpen(timeout, callback, state); }
    protected override void OnEndOpen(IAsyncResult result) { inner.EndOpen(result); }
    protected override void OnClose(TimeSpan timeout) { inner.Close(timeout); }
    protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return inner.BeginClose(timeout, callback, state); }
    protected override void OnEndClose(IAsyncResult result) { inner.EndClose(result); }
    protected override void OnAbort() { inner.Abort(); }
    protected override IDuplexSessionChannel OnAcceptChannel(TimeSpan timeout) { return Wrap(inner.AcceptChannel(timeout)); }
    protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state) { return inner.BeginAcceptChannel(timeout, callback, state); }
    protected override IDuplexSessionChannel OnEndAcceptChannel(IAsyncResult result) { return Wrap(inner.EndAcceptChannel(result)); }
    protected override bool OnWaitForChannel(TimeSpan timeout) { return inner.WaitForChannel(timeout); }
    protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) { return inner.BeginWaitForChannel(timeout, callback, state); }
    protected override bool OnEndWaitForChannel(IAsyncResult result) { return inner.EndWaitForChannel(result); }
  }

  class DemuxChannel : ChannelBase, IDuplexSessionChannel
  {
    class Pending { public readonly ManualResetEvent Done = new ManualResetEvent(false); public Message Reply; }

    readonly IDuplexSessionChannel inner;
    readonly object lk = new object();
    readonly object sendLock = new object();
    readonly Queue<Message> requests = new Queue<Message>();
    readonly Dictionary<UniqueId, Pending> pendingById = new Dictionary<UniqueId, Pending>();
    readonly Dictionary<int, KeyValuePair<UniqueId, Pending>> pendingByThread = new Dictionary<int, KeyValuePair<UniqueId, Pending>>();
    bool ended;
    DateTime lastActivity = DateTime.MinValue;
    Thread pump;

    public DemuxChannel(ChannelManagerBase manager, IDuplexSessionChannel inner) : base(manager)
    {
      this.inner = inner;
      inner.Faulted += delegate { Fault(); };
    }

    public IDuplexSession Session { get { return inner.Session; } }
    public EndpointAddress LocalAddress { get { return inner.LocalAddress; } }
    public EndpointAddress RemoteAddress { get { return inner.RemoteAddress; } }
    public Uri Via { get { return inner.Via; } }
    public override T GetProperty<T>()
    {
      if (typeof(T) == typeof(DemuxChannel)) return (T)(object)this;
      return inner.GetProperty<T>() ?? base.GetProperty<T>();
    }

    // first callback proxy seen on this session (used by StableCallbackChannelBehavior)
    internal IContextChannel StableCallback;

    protected override void OnOpen(TimeSpan timeout)
    {
      inner.Open(timeout);
      pump = new Thread(Pump) { IsBackground = true, Name = "demux-pump" };
      pump.Start();
    }
    protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { Action<TimeSpan> a = OnOpen; return a.BeginInvoke(timeout, callback, state); }
    protected override void OnEndOpen(IAsyncResult result) { ((Action<TimeSpan>)((AsyncResult)result).AsyncDelegate).EndInvoke(result); }
    protected override void OnClose(TimeSpan timeout) { End(); inner.Close(timeout); }
    protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { Action<TimeSpan> a = OnClose; return a.BeginInvoke(timeout, callback, state); }
    protected override void OnEndClose(IAsyncResult result) { ((Action<TimeSpan>)((AsyncResult)result).AsyncDelegate).EndInvoke(result); }
    protected override void OnAbort() { End(); inner.Abort(); }

    void End()
    {
      lock (lk) {
        ended = true;
        Monitor.PulseAll(lk);
        foreach (var p in pendingById.Values) p.Done.Set();
      }
    }

    void Pump()
    {
      try {
        while (true) {
          Message m;
          if (!inner.TryReceive(TimeSpan.FromDays(20), out m) || m == null) break;
          UniqueId rel = m.Headers.RelatesTo;
          lock (lk) {
            lastActivity = DateTime.UtcNow;
            Monitor.PulseAll(lk);
            Pending p;
            if (rel != null && pendingById.TryGetValue(rel, out p)) {
              pendingById.Remove(rel);
              p.Reply = m; p.Done.Set();
              continue;
            }
            requests.Enqueue(m);
            Monitor.PulseAll(lk);
          }
        }
      } catch (Exception) {
        // connection dropped / channel closed
      }
      End();
    }

    // ---- output side ----
    public void Send(Message message) { Send(message, DefaultSendTimeout); }
    public void Send(Message message, TimeSpan timeout)
    {
      if (message.Headers.RelatesTo == null) {
        // An outgoing request on the service side = a callback call. Give it a unique MessageId
        // (Mono stamps every request with the session id) and register it for this thread's Receive().
        var id = new UniqueId();
        message.Headers.MessageId = id;
        var p = new Pending();
        int tid = Thread.CurrentThread.ManagedThreadId;
        lock (lk) {
          KeyValuePair<UniqueId, Pending> old;
          if (pendingByThread.TryGetValue(tid, out old)) pendingById.Remove(old.Key); // earlier one-way / abandoned call
          pendingById[id] = p;
          pendingByThread[tid] = new KeyValuePair<UniqueId, Pending>(id, p);
        }
      }
      lock (sendLock) inner.Send(message, timeout);
    }
    public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) { return BeginSend(message, DefaultSendTimeout, callback, state); }
    public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) { Action<Message, TimeSpan> a = Send; return a.BeginInvoke(message, timeout, callback, state); }
    public void EndSend(IAsyncResult result) { ((Action<Message, TimeSpan>)((AsyncResult)result).AsyncDelegate).EndInvoke(result); }

    // ---- input side ----
    // Receive(): used by Mono's ClientRuntimeChannel.RequestCorrelated right after Send() on the same thread.
    public Message Receive() { return Receive(DefaultReceiveTimeout); }
    public Message Receive(TimeSpan timeout)
    {
      int tid = Thread.CurrentThread.ManagedThreadId;
      KeyValuePair<UniqueId, Pending> mine;
      bool have;
      lock (lk) {
        have = pendingByThread.TryGetValue(tid, out mine);
        if (have) pendingByThread.Remove(tid);
      }
      if (have) {
        bool got = mine.Value.Done.WaitOne(timeout);
        lock (lk) pendingById.Remove(mine.Key);
        if (!got) throw new TimeoutException("No reply to the callback request within " + timeout);
        if (mine.Value.Reply == null) throw new CommunicationObjectAbortedException("The session channel was closed before the callback reply arrived.");
        return mine.Value.Reply;
      }
      Message m;
      if (!TryReceive(timeout, out m)) throw new TimeoutException();
      return m;
    }
    public IAsyncResult BeginReceive(AsyncCallback callback, object state) { return BeginReceive(DefaultReceiveTimeout, callback, state); }
    public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) { Func<TimeSpan, Message> f = Receive; return f.BeginInvoke(timeout, callback, state); }
    public Message EndReceive(IAsyncResult result) { return ((Func<TimeSpan, Message>)((AsyncResult)result).AsyncDelegate).EndInvoke(result); }

    // TryReceive(): used by the ChannelDispatcher's listener loop; gets only non-reply messages.
    // The timeout (binding ReceiveTimeout) is treated as an idle timeout: any received message, including a
    // callback reply, restarts it (as on .NET, where callback replies arrive through the same session pump).
    public bool TryReceive(TimeSpan timeout, out Message message)
    {
      lock (lk) {
        DateTime start = DateTime.UtcNow;
        while (requests.Count == 0 && !ended) {
          DateTime from = lastActivity > start ? lastActivity : start;
          TimeSpan left = timeout >= TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : (from + timeout) - DateTime.UtcNow;
          if (left <= TimeSpan.Zero) { message = null; return false; }
          Monitor.Wait(lk, left);
        }
        if (requests.Count > 0) { message = requests.Dequeue(); return true; }
        message = null; return false;  // session ended
      }
    }
    delegate bool TryRecv(TimeSpan t, out Message m);
    public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state) { TryRecv f = TryReceive; Message dummy; return f.BeginInvoke(timeout, out dummy, callback, state); }
    public bool EndTryReceive(IAsyncResult result, out Message message) { return ((TryRecv)((AsyncResult)result).AsyncDelegate).EndInvoke(out message, result); }
    public bool WaitForMessage(TimeSpan timeout)
    {
      DateTime end = DateTime.UtcNow + timeout;
      lock (lk) {
        while (requests.Count == 0 && !ended) {
          TimeSpan left = end - DateTime.UtcNow;
          if (left <= TimeSpan.Zero) return false;
          Monitor.Wait(lk, left);
        }
        return requests.Count > 0;
      }
    }
    public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { Func<TimeSpan, bool> f = WaitForMessage; return f.BeginInvoke(timeout, callback, state); }
    public bool EndWaitForMessage(IAsyncResult result) { return ((Func<TimeSpan, bool>)((AsyncResult)result).AsyncDelegate).EndInvoke(result); }

  }

  // <extensions><bindingElementExtensions><add name="callbackReplyDemux" type="Demux.CallbackReplyDemuxElement, ASM"/>
  public class CallbackReplyDemuxElement : BindingElementExtensionElement
  {
    public override Type BindingElementType { get { return typeof(CallbackReplyDemuxBindingElement); } }
    protected override BindingElement CreateBindingElement() { return new CallbackReplyDemuxBindingElement(); }
  }

  // Makes OperationContext.Current.GetCallbackChannel<T>() return the same proxy object for every call on one
  // session (Mono creates a new proxy per incoming message). Requires the demux binding element.
  public class StableCallbackChannelBehavior : IEndpointBehavior
  {
    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
    public void Validate(ServiceEndpoint endpoint) { }
    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
    {
      foreach (var op in endpointDispatcher.DispatchRuntime.Operations)
        op.CallContextInitializers.Add(new StableCallbackInitializer());
    }
  }
  public class StableCallbackBehaviorElement : BehaviorExtensionElement
  {
    public override Type BehaviorType { get { return typeof(StableCallbackChannelBehavior); } }
    protected override object CreateBehavior() { return new StableCallbackChannelBehavior(); }
  }
  class StableCallbackInitializer : ICallContextInitializer
  {
    public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
    {
      var cur = OperationContext.Current;
      if (cur == null || cur.Channel == null) return null;
      var demux = cur.Channel.GetProperty<DemuxChannel>();
      if (demux == null) return null;
      IContextChannel stable;
      lock (demux) { if (demux.StableCallback == null) demux.StableCallback = cur.Channel; stable = demux.StableCallback; }
      if (object.ReferenceEquals(stable, cur.Channel)) return null;
      var ctx = new OperationContext(stable);
      ctx.EndpointDispatcher = cur.EndpointDispatcher;
      ctx.RequestContext = cur.RequestContext;
      OperationContext.Current = ctx;
      return cur;
    }
    public void AfterInvoke(object correlationState)
    {
      if (correlationState != null) OperationContext.Current = (OperationContext)correlationState;
    }
  }
}
