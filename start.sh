#!/bin/bash
# Installs what is missing, builds both web applications and the SQL Server stand-in, and starts
# MariaDB, the stand-in, mono-fastcgi-server4 and nginx on 127.0.0.1:80 in the background.
# Running it again restarts them. Open http://127.0.0.1/DedipServer/LoginPage.aspx
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
export WEBDEDIP_DATA="${WEBDEDIP_DATA:-/var/lib/webdedip}"
RUN="$WEBDEDIP_DATA/run"
mkdir -p "$RUN" "$WEBDEDIP_DATA/Data"

# Install
if ! command -v mono >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null \
	|| ! command -v mariadbd >/dev/null || [ ! -e /usr/lib/libgdiplus.so ]; then
	apt-get update -q
	DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete mono-fastcgi-server4 nginx-light mariadb-server libgdiplus
fi

# Build
for p in 001_WebDedipvASP/DedipAgent.csproj 002_WebDedipvASP/DedipServer.csproj stubs/TdsServer/TdsServer.csproj; do
	dotnet build -c Release -nologo -v q "$ROOT/$p"
done

# Stop what runs
for f in fastcgi tds nginx; do
	[ -f "$RUN/$f.pid" ] && kill "$(cat "$RUN/$f.pid")" 2>/dev/null || true
done
sleep 1

# Registry values an installer sets (Mono keeps HKLM under /etc/mono/registry)
csharp -e "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(\"SOFTWARE\\\\WebDedip\"); k.SetValue(\"Path\", \"$WEBDEDIP_DATA\"); k.Close(); k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(\"SOFTWARE\\\\WebDedip\\\\DedipServer\"); if (k.GetValue(\"ShutDownCorrectly\") == null) k.SetValue(\"ShutDownCorrectly\", \"True\"); k.Close();" >/dev/null

# Database
if ! mysqladmin ping >/dev/null 2>&1; then
	service mariadb start >/dev/null || (mysqld_safe >/dev/null 2>&1 &)
	for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
if ! mysql -e "USE dedip" 2>/dev/null; then
	mysql -e "CREATE DATABASE dedip; CREATE USER IF NOT EXISTS 'dedip'@'localhost' IDENTIFIED BY 'dedip'; CREATE USER IF NOT EXISTS 'dedip'@'127.0.0.1' IDENTIFIED BY 'dedip'; GRANT ALL ON dedip.* TO 'dedip'@'localhost'; GRANT ALL ON dedip.* TO 'dedip'@'127.0.0.1';"
	mysql dedip < "$ROOT/002_WebDedipvASP/db/schema.sql"
fi
mysql dedip < "$ROOT/002_WebDedipvASP/db/procedures.sql"
# Where agent 1 keeps this server's apps (its Global: Path\Data\DedipAgents\ + its web root, then the server's address)
AGENT1_FOLDER="$WEBDEDIP_DATA/Data/DedipAgents$ROOT/001_WebDedipvASP/src/127.0.0.1"
mysql dedip -e "SET @f = FROM_BASE64('$(printf %s "$AGENT1_FOLDER" | base64 -w0)'); PREPARE s FROM 'UPDATE agents SET data_folder = ? WHERE id = 1'; EXECUTE s USING @f;"

# SQL Server stand-in
nohup dotnet "$ROOT/stubs/TdsServer/bin/Release/net10.0/TdsServer.dll" >"$RUN/tds.log" 2>&1 &
echo $! >"$RUN/tds.pid"

# Web host: both applications in one mono-fastcgi-server4, cmd.exe stand-in on its PATH
cd "$RUN"
MONO_IOMAP=all PATH="$ROOT/stubs:$PATH" nohup fastcgi-mono-server4 \
	/applications=/DedipServer:"$ROOT/002_WebDedipvASP/src",/DedipAgent1:"$ROOT/001_WebDedipvASP/src" \
	/socket=tcp:127.0.0.1:9000 >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"
cat > "$RUN/nginx.conf" <<NGINX
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
	access_log off;
	client_max_body_size 100m;
	fastcgi_read_timeout 900;
	server {
		listen 127.0.0.1:80;
		location / {
			root $ROOT;
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_pass 127.0.0.1:9000;
		}
	}
}
NGINX
nginx -c "$RUN/nginx.conf"

# Wait until both applications answer
for url in http://127.0.0.1/DedipServer/DedipServerWebService.asmx http://127.0.0.1/DedipAgent1/DedipAgentWebService.asmx; do
	for i in $(seq 90); do
		curl -s -o /dev/null -m 60 -f "$url" && break
		sleep 1
	done
done
echo "WebDedip started: http://127.0.0.1/DedipServer/LoginPage.aspx"
