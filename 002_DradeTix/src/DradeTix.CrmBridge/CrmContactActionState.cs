/*
 * Lists the four states a CRM contact action can be in.
 */
namespace DradeTix.CrmBridge;
public enum CrmContactActionState { None, NewContact, ExistingContact, ReviewRequired }
