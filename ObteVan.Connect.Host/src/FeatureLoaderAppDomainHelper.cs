/*
 * Runs inside the feature-loader app domain and drives a FeatureLoader instance by reflection, so
 * the host needs no compile-time reference to it. Start, Stop and Validate each call the public
 * parameterless instance method of that name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace ObteVan.Connect.Host
{
    [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFrom", Justification = "The full path is always specified.")]
    public class FeatureLoaderAppDomainHelper : MarshalByRefObject
    {
        private readonly Type _featureLoaderType;
 
        public FeatureLoaderAppDomainHelper()
        {
            var featureLoaderAssemblyName = "ObteVan.Connect.FeatureLoader";
            // Load by name resolves against the current domain's application base, which is the
            // bin directory set in ExecutionEngine.
            var assembly = Assembly.Load(featureLoaderAssemblyName);
            _featureLoaderType = assembly.GetType($"{featureLoaderAssemblyName}.FeatureLoader");
            _featureLoader = Activator.CreateInstance(_featureLoaderType);
        }


        private readonly object _featureLoader;

        public void Start()
        {
            InvokeFeatureLoaderMethod("Start");
        }

        public void Stop()
        {
            InvokeFeatureLoaderMethod("Stop");
        }

        public void Validate()
        {
            InvokeFeatureLoaderMethod("Validate");
        }

        private void InvokeFeatureLoaderMethod(string methodName)
        {
            _featureLoaderType.InvokeMember(methodName, BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, _featureLoader, new object[0]);
        }

        /// <summary>
        /// A null lease makes the remoting object live indefinitely, so the host's proxy is not
        /// disconnected when a default lease runs out.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
