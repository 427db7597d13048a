namespace ideal { static class Program { static void Main() { } } }
