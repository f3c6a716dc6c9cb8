/*
 * Contract for starting and stopping a gravity sensor.
 */
namespace BinderApp.Interfaces
{
    public interface IGravitySensor
    {
        void StopSensor();

        void StartSensor();
    }
}
