// Replaces the framework's test executive models (IDEA.TestExecutive.Core, IDEA.Extensions) for
// this project: only the members that src/ calls, plus registering a service.
using System.Globalization;
using IDEA.Extensions;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;

namespace IDEA.Extensions
{
    public static class StringExtensions
    {
        public static T Parse<T>(this string value)
        {
            return (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace IDEA.TestExecutive.Core.Models
{
    /// <summary>
    /// Step parameter values by name, as text.
    /// </summary>
    public class StepExecutionInput : Dictionary<string, string>
    {
    }

    public static class ServiceManager
    {
        private static readonly Dictionary<Type, object> _services = new();

        public static void RegisterService(object service)
        {
            _services[service.GetType()] = service;
        }

        public static T GetRegisteredService<T>()
        {
            if (!_services.TryGetValue(typeof(T), out object service))
                throw new InvalidOperationException($"No {typeof(T).Name} is registered.");
            return (T)service;
        }
    }

    public class TestPackageDescriptor(Type packageType, TestMethodPackageBase package)
    {
        /// <summary>
        /// Runs the package's step of that method name, as the test executive does.
        /// </summary>
        public StepExecutionResult RunStep(string stepName, StepExecutionInput input)
        {
            return (StepExecutionResult)packageType.GetMethod(stepName).Invoke(package, [input]);
        }
    }
}

namespace IDEA.TestExecutive.Core.Models.Tests
{
    public abstract class TestMethodPackageBase
    {
        public abstract TestPackageDescriptor GetTestMethodPackageDescriptor();
    }

    public class StepExecutionResult
    {
        public bool Passed { get; private init; }
        public string Message { get; private init; }

        public static StepExecutionResult CreatePassedResult(string message) => new() { Passed = true, Message = message };

        public static StepExecutionResult CreateFailedResult(string message) => new() { Passed = false, Message = message };
    }
}

namespace IDEA.TestExecutive.Core.Extensions
{
    public static class TestParameterBuilder
    {
        public static T GetStepParameterValue<T>(this StepExecutionInput input, string name)
        {
            if (!input.TryGetValue(name, out string value))
                throw new ArgumentException($"Step parameter '{name}' is missing.");
            return value.Parse<T>();
        }
    }
}
