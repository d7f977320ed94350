# Builds the helper and the stand-ins for Windows and C10GUI.dll into out/; `make test` then
# runs the tests under Xvfb.
OUT = $(CURDIR)/out

build:
	dotnet build src -o $(OUT)
	gcc -shared -fPIC -Wall -Wl,-soname,libwin32.so -o $(OUT)/libwin32.so stubs/win32.c -l:libgdiplus.so.0
	gcc -shared -fPIC -Wall -o $(OUT)/C10GUI.dll stubs/C10GUI.c -L$(OUT) -lwin32 -Wl,-rpath,'$$ORIGIN'

test: build
	xvfb-run -a dotnet test tests

.PHONY: build test
