// Stand-in for the application that Setup installs and starts; the real one is another program,
// not held in this repository. Setup embeds this build as resource "App".
static class App
{
    static void Main() { }
}
