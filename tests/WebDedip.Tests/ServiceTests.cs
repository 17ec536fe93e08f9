/*
 * Two xUnit facts send a Ping SOAP call to the agent and server services and expect the text true.
 */
using Xunit;

namespace WebDedip.Tests
{
	public class ServiceTests
	{
		[Fact]
		public void AgentAnswersPing()
		{
			// The check is an exact string comparison against the returned Value.
			Assert.Equal("true", Browser.Soap(Browser.Agent + "DedipAgentWebService.asmx", "Ping").Value);
		}

		[Fact]
		public void ServerAnswersPing()
		{
			Assert.Equal("true", Browser.Soap(Browser.Server + "DedipServerWebService.asmx", "Ping").Value);
		}
	}
}
