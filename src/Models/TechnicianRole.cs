/*
 * Technician roles; AppDbContext stores Role as the member name, and the seeded account uses
 * Admin.
 */
namespace ValvoDex.Models
{
    public enum TechnicianRole { Admin, Technician, Viewer }
}
