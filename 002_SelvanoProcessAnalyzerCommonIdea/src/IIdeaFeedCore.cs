/*
 * Contract shared by the SQL-backed and service-backed idea cores: fetch ideas by ids, save one
 * idea, delete ideas by ids.
 */
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common.IdeaFeed {

	public interface IIdeaFeedCore {
		IEnumerable<Idea> GetIdeas(IEnumerable<long> ids, IDictionary<string, string> parameters = null);

		long SetIdea(Idea idea, IDictionary<string, string> parameters = null);

		void DeleteIdeas(IEnumerable<long> ids, IDictionary<string, string> parameters = null);
	}
}
