/*
 * Serializable reply records for remoting calls: a result code with user and log messages, alone
 * or wrapped with a long or byte-array answer.
 */
using System;

namespace DaltavoCommonSettings
{
	[Serializable]
	public struct RemBaseStruct
	{
		public Int32 Result;
		public String UserMessage;
		public String LogMessage;
	}

	[Serializable]
	public struct RemLongStruct
	{
		public long Answer;
		public RemBaseStruct BaseStruct;
	}

	[Serializable]
	public struct RemFileStruct
	{
		public byte[] Answer;
		public RemBaseStruct BaseStruct;
	}
}
