#!/usr/bin/env bash
# Installs and starts what the tests and the example need: MariaDB with the database and user ondoc
# and the procedure of example/partners_from_json.sql, and the GraphQL stand-in of stubs/graphql.
set -eu
cd "$(dirname "$0")"
url="http://127.0.0.1:${GRAPHQL_PORT:-4000}/graphql"
if ! command -v mariadbd > /dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS ondoc; CREATE USER IF NOT EXISTS 'ondoc'@'localhost' IDENTIFIED BY 'ondoc';
  GRANT ALL ON ondoc.* TO 'ondoc'@'localhost';"
mariadb ondoc < example/partners_from_json.sql
(cd stubs/graphql && npm ci --no-audit --no-fund)
if ! curl -s -o /dev/null "$url"; then
  nohup node stubs/graphql/server.js > stubs/graphql/server.log 2>&1 &
  for i in $(seq 50); do curl -s -o /dev/null "$url" && break; sleep 0.2; done
fi
