// Stand-in for UnityEngine's UnityEngine.Physics: the simulation mode, held as a value (nothing is simulated).
namespace UnityEngine
{
    public static class Physics
    {
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
    }
}
