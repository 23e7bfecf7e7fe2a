// Stand-in for the game, which can't be had here: the version's mainClass names this file, and the
// JDK runs it from source. It prints the arguments it was started with, runs for
// -Dstandin.seconds (30 by default) and exits with -Dstandin.exit (0 by default).
public class StandInGame {
    public static void main(String[] args) throws InterruptedException {
        System.out.println("Stand-in game started with: " + String.join(" ", args));
        System.out.flush();
        Thread.sleep(1000L * Integer.getInteger("standin.seconds", 30));
        int exitCode = Integer.getInteger("standin.exit", 0);
        System.out.println("Stand-in game exits with code " + exitCode);
        System.out.flush();
        System.exit(exitCode);
    }
}
