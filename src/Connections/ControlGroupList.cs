/*
 * Declares an empty class whose constructor does nothing; it holds no state.
 */
namespace PrilaDex.Connections
{
    class ControlGroupList
    {



        public ControlGroupList()
        {





        }


    }
}
