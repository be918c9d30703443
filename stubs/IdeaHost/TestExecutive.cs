// Stand-in for the test executive host (IDEA.TestExecutive): step parameters, step input and
// results, the package base with its managers, and the registration types. Called members only.
using IDEA.Extensions;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.DB.Models;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;

namespace IDEA.TestExecutive.DB.Models
{
    public class StepParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public Dictionary<string, object> Data { get; set; } = new();

        /// <summary>
        /// Converts the data node to T; a missing key throws.
        /// </summary>
        public T GetDataValue<T>(string key) => JToken.FromObject(Data[key]).ToObject<T>();
    }

    public class AquariusOutputProperties
    {
        public int Output { get; set; }
        public bool State { get; set; }
        public int Delay { get; set; }
    }
}

namespace IDEA.TestExecutive.Core.Enums
{
    public enum StepExecutionStatus
    {
        Passed,
        Failed
    }
}

namespace IDEA.TestExecutive.Core.Models
{
    public class StepExecutionInput
    {
        public List<StepParameter> Parameters { get; set; } = new();

        /// <summary>
        /// A required parameter that is absent throws naming it; an optional one gives null.
        /// </summary>
        public StepParameter GetStepParameter(string name, bool required)
        {
            StepParameter parameter = Parameters.Find(p => p.Name == name);
            if (parameter is null && required)
            {
                throw new ArgumentException($"Required step parameter '{name}' is missing.");
            }
            return parameter;
        }

        public T GetStepParameterValue<T>(string name, bool required)
        {
            StepParameter parameter = GetStepParameter(name, required);
            return parameter is null ? default : parameter.Value.Parse<T>();
        }
    }

    public class StepExecutionResult
    {
        public StepExecutionStatus Status { get; private init; }
        public string Message { get; private init; }

        public static StepExecutionResult CreateAutoResult(bool passed, string message) =>
            new() { Status = passed ? StepExecutionStatus.Passed : StepExecutionStatus.Failed, Message = message };

        public static StepExecutionResult CreateFailedResult(string message) => CreateAutoResult(false, message);
    }

    public abstract class TestMethodPackageBase
    {
        public int Nest { get; set; }
        public ServiceManager ServiceManager { get; set; }
        public VariableManager VariableManager { get; set; }

        public abstract TestPackageDescriptor GetTestMethodPackageDescriptor();
    }

    public class ServiceManager
    {
        private readonly List<object> services = new();

        public void RegisterService(object service) => services.Add(service);

        public T GetRegisteredService<T>() => services.OfType<T>().First();
    }

    public class VariableManager
    {
        public Dictionary<string, string> Variables { get; } = new();

        public void AddVariable(string name, string value) => Variables[name] = value;
    }

    public record TestMethodRegistration(string Name, Func<StepExecutionInput, StepExecutionResult> Method);
}

namespace IDEA.TestExecutive.Core.Models.Tests
{
    public record TestPackageDescriptor(Type Type, object Instance);
}

namespace IDEA.TestExecutive.Core.Extensions
{
    public static class StepExecutionInputExtensions
    {
        public static T GetStepParameterValueOrDefault<T>(this StepExecutionInput input, string name, T defaultValue) =>
            input.GetStepParameter(name, false) is { } parameter ? parameter.Value.Parse<T>() : defaultValue;
    }
}

namespace IDEA.TestExecutive.Core.Interfaces
{
    public interface IExplicitTestMethods
    {
        IEnumerable<TestMethodRegistration> GetTestMethodRegistrations();
    }
}

namespace IDEA.TestExecutive.Core.Factories
{
    public static class AquariusPropsFactory
    {
        /// <summary>
        /// The output held in the named step parameter's data, with the given state and its Delay.
        /// </summary>
        public static AquariusOutputProperties GetOutputProperties(StepExecutionInput input, string name, bool state)
        {
            StepParameter parameter = input.GetStepParameter(name, true);
            return new AquariusOutputProperties
            {
                Output = parameter.GetDataValue<int>("Output"),
                State = state,
                Delay = parameter.GetDataValue<int>("Delay")
            };
        }
    }
}
