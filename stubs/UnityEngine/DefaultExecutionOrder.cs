// Stand-in for UnityEngine's UnityEngine.DefaultExecutionOrder: marks a component's update order.
namespace UnityEngine
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class DefaultExecutionOrder : System.Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
