/// 
///  Server provider base class
///
public abstract class ServiceBase : PacketHandler {
   protected NetServer Context;
   public ServiceBase(NetServer server) {
      this.Context = server;
   }

   protected override PacketRegistry RequestScope {
      get {
         return Context.Context;
      }
   }
}
