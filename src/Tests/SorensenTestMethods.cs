using Serilog;
using SorensenManager.Services;
using IDEA.Extensions;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using static IDEA.TestExecutive.Core.Extensions.TestParameterBuilder;
namespace SorensenManager.Tests
{
    /// <summary>
    /// Test-executive steps for the supply: each reads named step parameters, calls the registered
    /// SorensenService on its default device 0, and turns any exception, including range and
    /// tolerance failures from the controller, into a failed result carrying the exception message.
    /// </summary>
    public class SorensenTestMethods : TestMethodPackageBase
    {
        public override TestPackageDescriptor GetTestMethodPackageDescriptor()
        {
            return new TestPackageDescriptor(typeof(SorensenTestMethods), this);
        }

        public SorensenTestMethods()
        {

        }

        public StepExecutionResult SorensenSetVoltage(StepExecutionInput paramList)
        {
            try
            {
                double voltageToSet = paramList.GetStepParameterValue<double>("Voltage");
                // Pause is passed to Thread.Sleep, so it is in milliseconds.
                int pause = paramList.GetStepParameterValue<int>("Pause");

                ServiceManager.GetRegisteredService<SorensenService>().SetVoltage(voltageToSet);
                // The pause runs only after a successful set; a failure jumps to the catch without
                // waiting.
                Thread.Sleep(pause);

                // The passed message states the requested value, not one read back from the
                // supply.
                return StepExecutionResult.CreatePassedResult($"Setting voltage to: {voltageToSet} V");
            }
            catch (Exception ex)
            {
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        public StepExecutionResult SorensenSetCurrentLimit(StepExecutionInput paramList)
        {
            try
            {
                double currentToSet = paramList.GetStepParameterValue<double>("Current Limit");

                // Unlike the voltage step, no pause follows the change.
                ServiceManager.GetRegisteredService<SorensenService>().SetCurrentLimit(currentToSet);

                return StepExecutionResult.CreatePassedResult($"Setting current limit to: {currentToSet} A");
            }
            catch (Exception ex)
            {
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }
    }
}
