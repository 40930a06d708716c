using dnp3;

namespace dxdnp3
{
    // The association's task information sink handed to each DNP3 association; the driver takes no action on it
    class AssociationInformation : IAssociationInformation
    {
    }
}
