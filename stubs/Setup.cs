// Stand-in for the Elderen Online setup: says that it ran, here and in setup-ran.txt beside itself.
class Setup
{
    static void Main()
    {
        System.Console.WriteLine("Elderen Online setup stand-in ran");
        System.IO.File.AppendAllText(System.AppDomain.CurrentDomain.BaseDirectory + "setup-ran.txt", "ran\n");
    }
}
