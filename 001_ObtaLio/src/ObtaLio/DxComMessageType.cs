/*
 * Message type codes starting at 1, so zero names no member.
 */
namespace ObtaLio
{
	public enum DxComMessageType
	{
		Command = 1,
		Response,
		Status,
		EncryptedWrapper,
		Pipe,
		TlsWrapper,
		SpokeAddressPipe
	}
}
