/// 
///  Server provider base class
///
public abstract class ServiceBase : GameState {
   /// <summary>
   /// The server this state runs against.
   /// </summary>
   protected NetServer Context;
   public ServiceBase(NetServer server) {
      this.Context = server;
   }

   /// <summary>
   /// Requests are scoped to the server's own network context.
   /// </summary>
   protected override NetworkContext RequestScope {
      get {
         return Context.Context;
      }
   }
}
