/*
 * Defines a service-category Linux group policy whose sample windows each cover only its own
 * target.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace PolicyGroups
{
	public class ServicePolicy : Platform.Linux.GroupPolicy
	{
		public ServicePolicy(string name) : base(PolicyCategory.Service, name)
		{
		}

		protected override Monitoring.SampleWindow CreateSample(int windowSize)
		{
			Monitoring.SampleWindow window = new();
			// A one-element array, so the window samples just this policy's target.
			window.ServiceNames = new string[] { GetTarget() };
			window.WindowSize = windowSize;
			return window;
		}
	}
}
