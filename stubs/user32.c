/* Stand-in for user32.dll: only MoveWindow, which prints what it was asked for and reports success. */
#include <stdio.h>

int MoveWindow(void *hWnd, int x, int y, int width, int height, int repaint)
{
	printf("MoveWindow handle=%ld x=%d y=%d width=%d height=%d\n", (long)hWnd, x, y, width, height);
	fflush(stdout);
	return 1;
}
