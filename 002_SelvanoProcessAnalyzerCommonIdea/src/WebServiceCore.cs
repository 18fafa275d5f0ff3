/*
 * Carries out the idea operations by forwarding each call to a remote service through
 * mainCore.TopLevelServiceCallWrapper, which supplies the connection and the parameters sent to
 * the client. Ideas travel as service objects: they are converted with ToServiceObject and
 * Idea.CreateFromServiceObject. SetIdea also writes the returned id back onto the caller's idea.
 */
using Selvano.Utils;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Service.Client;
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.IdeaFeed {
	[DataContract(Namespace = "http://www.selvano.example/ns/")]
	public class WebServiceCore : IIdeaFeedCore {
		private readonly IWebServiceCore mainCore;

		public WebServiceCore(IWebServiceCore mainCore) {
			this.mainCore = mainCore;
		}
		#region IIdeaFeedCore Members

		public IEnumerable<Idea> GetIdeas(IEnumerable<long> ids, IDictionary<string, string> parameters = null) {
			return mainCore.TopLevelServiceCallWrapper(parameters,
				(connection, p) => connection.Client.GetIdeas(connection.ServerSessionId, ids != null ? ids.ToArray() : null, p))
				.Select(Idea.CreateFromServiceObject);
		}
		public long SetIdea(Idea idea, IDictionary<string, string> parameters = null) {
			var result = mainCore.TopLevelServiceCallWrapper(parameters,
				(connection, p) => connection.Client.SetIdea(connection.ServerSessionId, idea.ToServiceObject(), p));
			idea.Id = result;
			return result;
		}
		public void DeleteIdeas(IEnumerable<long> ids, IDictionary<string, string> parameters = null) {
			// Returns true only so that the call fits the wrapper's value-returning delegate. Here
			// ids must be non-null, while GetIdeas forwards null as is.
			mainCore.TopLevelServiceCallWrapper(parameters,
				(connection, p) => {
					connection.Client.DeleteIdeas(connection.ServerSessionId, ids.ToArray(), p);
					return true;
				});
		}
		#endregion
	}
}
