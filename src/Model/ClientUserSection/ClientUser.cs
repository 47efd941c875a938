/*
 * A user row kept in SQL; Id is its key by convention and is the user id that audit entries carry.
 */
namespace Model.ClientUserSection;

public class ClientUser
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string Photo { get; set; }
    public int GenderId { get; set; }
    public string PhoneNumber { get; set; }
}
