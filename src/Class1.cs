/*
 * Declares an empty public class whose parameterless constructor does nothing.
 */
namespace BrabeRio.CSDataBase;

public class Class1
{
    public Class1()
    {
        
    }
}
