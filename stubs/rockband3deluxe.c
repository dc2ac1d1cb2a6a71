/* Stand-in for runtime/rockband3deluxe.exe, the game. It writes the command line it received into
   the file that --log_file names (relative to its working directory), then runs until SIGTERM,
   which it takes as the player closing the game: exit code 0. */
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static volatile sig_atomic_t closed;
static void close_game(int signal) { (void)signal; closed = 1; }

int main(int argc, char **argv) {
    signal(SIGTERM, close_game);
    for (int i = 1; i < argc; i++) if (!strncmp(argv[i], "--log_file=", 11)) {
        FILE *log = fopen(argv[i] + 11, "w");
        if (!log) return 1;
        for (int j = 0; j < argc; j++) fprintf(log, "%s%s", argv[j], j + 1 < argc ? " " : "\n");
        fclose(log);
    }
    while (!closed) pause();
    return 0;
}
