namespace Celeste; public class Placeholder {}
