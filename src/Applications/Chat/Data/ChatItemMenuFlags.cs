/*
 * Holds a flat set of boolean flags for one chat item, covering its kind, direction, ownership,
 * mount state and which actions apply. Each field is a public bool that defaults to false, so a
 * fresh instance has no flag set until a caller sets the ones it needs.
 */
namespace Applications.Chat.Data;

public class ChatItemMenuFlags
{
	public bool issearchresult;
	public bool isworkspace;
	public bool iscontact;
	public bool ismessage;
	public bool ismessagesent;
	public bool ismessagereceived;
	public bool issharinginvitation;
	public bool ischild;
	public bool isconversation;
	public bool ischatitem;
	public bool canhonorate;
	public bool isself;
	public bool iscredential;
	public bool isroot;
	public bool iscontainer;
	public bool isreadonly;
	public bool isaccount;
	public bool isvouchertransfer;
	public bool iscoininflight;
	public bool isvoucherreceive;
	public bool isvouchertransaction;
	public bool iscointransfer;
	public bool candelete;
	public bool isposting;
	public bool cancomment;
	public bool isowner;
	public bool canreward;
	public bool ismounted;
	public bool canmount;
	public bool canview;
	public bool ismountrecord;
}
